#!/usr/bin/env python3
"""Stand-in for the outside HTTPS services the project calls, which can't be had here: Finkok's demo stamping
service (SOAP stamp and stamped), SW's sandbox (authenticate, stamp v4, datawarehouse search and lookup, and its
download host) and Banxico's FIX page. It is one local HTTP proxy: clients reach it through HTTPS_PROXY, it answers
CONNECT for those host names and speaks TLS with a certificate signed by a CA it makes with openssl (clients trust
it through SSL_CERT_FILE). Stamping is done for real: the CFDI is checked and gets a TimbreFiscalDigital 1.1 sealed
with the stand-in's own key. Credentials come from standin.json, FIX rates from banxico-fix.csv.

Usage: standin.py --state DIR [--port N]; writes DIR/ca.pem and, once listening, DIR/port."""
import argparse
import base64
import csv
import datetime
import email.parser
import email.policy
import hashlib
import html
import http.server
import json
import math
import os
import re
import secrets
import socketserver
import ssl
import subprocess
import threading
import urllib.parse
import uuid
import xml.etree.ElementTree as ET

HERE = os.path.dirname(os.path.abspath(__file__))
FINKOK, SW, SW_API, SW_FILES, BANXICO = ("demo-facturacion.finkok.com", "services.test.sw.com.mx", "api.test.sw.com.mx",
                                         "smarter-datawarehouse-storage-test.s3.amazonaws.com", "www.banxico.org.mx")
CFDI, TFD = "{http://www.sat.gob.mx/cfd/4}", "http://www.sat.gob.mx/TimbreFiscalDigital"
SOAP, STAMP_NS, TYPES = "http://schemas.xmlsoap.org/soap/envelope/", "http://facturacion.finkok.com/stamp", "apps.services.soap.core.views"
SAT_SERIAL = "30001000000500009999"
MEXICO = datetime.timezone(datetime.timedelta(hours=-6))


def openssl(*args, data=None):
    return subprocess.run(["openssl", *args], input=data, capture_output=True, check=True).stdout


class Stamper:
    """Checks a CFDI 4.0 and adds its TimbreFiscalDigital; keeps every stamped document."""

    def __init__(self, state, config):
        self.key, self.rfc = os.path.join(state, "sat.key"), config["rfcProvCertif"]
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", self.key, "-out", os.path.join(state, "sat.pem"),
                "-days", "30", "-subj", "/CN=Stand-in certificador", "-set_serial", "0x" + SAT_SERIAL.encode().hex())
        self.by_hash, self.by_uuid, self.order, self.lock = {}, {}, [], threading.Lock()

    def stamp(self, text):
        """Returns (code, message, record); code is None when the document was stamped now."""
        if "<!DOCTYPE" in text:
            return "301", "XML mal formado.", None
        try:
            root = ET.fromstring(text.encode("utf-8"))
        except ET.ParseError:
            return "301", "XML mal formado.", None
        if root.tag != CFDI + "Comprobante" or root.get("Version") != "4.0":
            return "301", "Se requiere un CFDI 4.0.", None
        seal, certificate, number = root.get("Sello"), root.get("Certificado"), root.get("NoCertificado")
        issuer, receiver = root.find(CFDI + "Emisor"), root.find(CFDI + "Receptor")
        if not seal or not certificate or not number or issuer is None or receiver is None:
            return "302", "Faltan Sello, Certificado o NoCertificado.", None
        try:
            info = openssl("x509", "-inform", "DER", "-noout", "-serial", "-subject", "-nameopt", "oneline",
                           data=base64.b64decode(certificate, validate=True)).decode("utf-8", "replace")
            serial = bytes.fromhex(re.search(r"serial=([0-9A-Fa-f]+)", info).group(1)).decode("ascii")
            rfc = re.search(r"x500UniqueIdentifier\s*=\s*([^,/\n]+)", info).group(1).strip()
        except (subprocess.CalledProcessError, ValueError, AttributeError, UnicodeDecodeError):
            return "302", "Certificado ilegible.", None
        if serial != number or rfc != issuer.get("Rfc"):
            return "303", "El certificado no corresponde a NoCertificado o al emisor.", None
        key = hashlib.sha256(text.encode("utf-8")).hexdigest()
        with self.lock:
            known = self.by_hash.get(key)
            previous = root.find(".//{%s}TimbreFiscalDigital" % TFD)
            if known or previous is not None:
                return "307", "El comprobante contiene un timbre previo.", known or {"uuid": previous.get("UUID")}
            record = {"uuid": str(uuid.uuid4()).upper(), "fechaTimbrado": datetime.datetime.now(MEXICO).strftime("%Y-%m-%dT%H:%M:%S"),
                      "fecha": root.get("Fecha"), "sello": seal, "emisor": issuer.get("Rfc"), "receptor": receiver.get("Rfc"), "noCertificado": number}
            chain = "||1.1|%s|%s|%s|%s|%s||" % (record["uuid"], record["fechaTimbrado"], self.rfc, seal, SAT_SERIAL)
            sello_sat = base64.b64encode(openssl("dgst", "-sha256", "-sign", self.key, data=chain.encode("utf-8"))).decode()
            tfd = ('<tfd:TimbreFiscalDigital xmlns:tfd="%s" Version="1.1" UUID="%s" FechaTimbrado="%s" RfcProvCertif="%s" '
                   'SelloCFD="%s" NoCertificadoSAT="%s" SelloSAT="%s"/>') % (TFD, record["uuid"], record["fechaTimbrado"], self.rfc, seal, SAT_SERIAL, sello_sat)
            prefix = re.match(r"\s*(?:<\?xml[^>]*\?>)?\s*<(?:(\w+):)?Comprobante", text).group(1)
            tag = (prefix + ":") if prefix else ""
            close = "</%sComplemento>" % tag
            if close in text:
                at = text.rindex(close)
                stamped = text[:at] + tfd + text[at:]
            else:
                at = text.rindex("</%sComprobante>" % tag)
                stamped = text[:at] + "<%sComplemento>%s%s" % (tag, tfd, close) + text[at:]
            record["xml"] = stamped
            self.by_hash[key] = record
            self.by_uuid[record["uuid"]] = record
            self.order.append(record)
            return None, "Comprobante timbrado.", record

    def stamped(self, text):
        with self.lock:
            return self.by_hash.get(hashlib.sha256(text.encode("utf-8")).hexdigest())


def finkok_reply(operation, record, code, message):
    x = lambda value: html.escape(value or "", quote=False)
    incidence = ("<t:Incidencias><t:Incidencia><t:CodigoError>%s</t:CodigoError><t:MensajeIncidencia>%s</t:MensajeIncidencia>"
                 "</t:Incidencia></t:Incidencias>" % (code, x(message))) if code else "<t:Incidencias/>"
    body = ('<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="%s" xmlns:s="%s" xmlns:t="%s"><soap:Body>'
            '<s:%sResponse><s:%sResult><t:xml>%s</t:xml><t:UUID>%s</t:UUID>%s</s:%sResult></s:%sResponse></soap:Body></soap:Envelope>') % (
        SOAP, STAMP_NS, TYPES, operation, operation, x(record["xml"]) if record and not code else "",
        record["uuid"] if record else "", incidence, operation, operation)
    return 200, "text/xml; charset=utf-8", body.encode("utf-8")


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = None

    def log_message(self, fmt, *args):
        pass

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in (FINKOK, SW, SW_API, SW_FILES, BANXICO):
            self.send_error(403, "Host fuera del stand-in")
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = socketserver._SocketWriter(self.connection)
        self.tunnel, self.close_connection = host, False

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length", "0")))

    def do_GET(self):
        self.dispatch(b"")

    def do_POST(self):
        self.dispatch(self.body())

    def dispatch(self, data):
        try:
            status, kind, payload = self.route(urllib.parse.urlsplit(self.path), data)
        except Exception as error:  # a malformed request gets a plain 400, never a dropped connection
            status, kind, payload = 400, "text/plain", str(error).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def route(self, url, data):
        host, stamper, config = self.tunnel, self.server.stamper, self.server.config
        if host == FINKOK and self.command == "POST" and url.path == "/servicios/soap/stamp":
            operation = next(iter(ET.fromstring(data).find("{%s}Body" % SOAP)))
            name = operation.tag.split("}")[1]
            text = base64.b64decode(operation.findtext("{%s}xml" % STAMP_NS) or "").decode("utf-8")
            if operation.findtext("{%s}username" % STAMP_NS) != config["finkok"]["user"] or operation.findtext("{%s}password" % STAMP_NS) != config["finkok"]["password"]:
                return finkok_reply(name, None, "300", "Usuario o contraseña inválidos.")
            if name == "stamp":
                code, message, record = stamper.stamp(text)
                return finkok_reply(name, record, code, message)
            if name == "stamped":
                record = stamper.stamped(text)
                return finkok_reply(name, record, None if record else "603", "" if record else "El CFDI no ha sido timbrado.")
        if host == SW and self.command == "POST" and url.path == "/v2/security/authenticate":
            login = json.loads(data)
            if login.get("user") != config["sw"]["user"] or login.get("password") != config["sw"]["password"]:
                return self.json(401, {"status": "error", "message": "AU2000 - El usuario o contraseña son incorrectos."})
            token = secrets.token_hex(24)
            self.server.tokens[token] = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(hours=1)
            return self.json(200, {"status": "success", "data": {"token": token, "expires_in": 3600}})
        if host in (SW, SW_API) and not self.authorized():
            return self.json(401, {"status": "error", "message": "AU2001 - Token inválido o expirado."})
        if host == SW and self.command == "POST" and url.path == "/cfdi33/stamp/v4/":
            form = email.parser.BytesParser(policy=email.policy.default).parsebytes(b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + data)
            part = next(p for p in form.iter_parts() if p.get_param("name", header="content-disposition") == "xml")
            code, message, record = stamper.stamp(part.get_payload(decode=True).decode("utf-8"))
            if code:
                return self.json(400, {"status": "error", "message": "%s. %s" % (code, message), "messageDetail": record and record.get("uuid")})
            return self.json(200, {"status": "success", "data": {"cfdi": record["xml"], "uuid": record["uuid"]}})
        if host == SW_API and url.path == "/datawarehouse/v1/live":
            query = dict(urllib.parse.parse_qsl(url.query))
            begin, end = query["startDate"], query["endDate"]
            page, per_page = int(query["page"]), int(query["perPage"])
            with stamper.lock:
                found = [r for r in stamper.order if begin <= r["fecha"] <= end]
            records = [self.record(r) for r in found[(page - 1) * per_page:page * per_page]]
            meta = {"page": page, "perPage": per_page, "pageCount": math.ceil(len(found) / per_page), "totalCount": len(found)}
            return self.json(200, {"status": "success", "data": {"metaData": meta, "records": records}})
        if host == SW_API and url.path.startswith("/datawarehouse/v1/live/"):
            record = stamper.by_uuid.get(url.path.rsplit("/", 1)[1].upper())
            if not record:
                return self.json(404, {"status": "error", "message": "No se encontró el UUID."})
            return self.json(200, {"status": "success", "data": {"records": [self.record(record)]}})
        if host == SW_FILES and self.command == "GET":
            record = stamper.by_uuid.get(url.path.strip("/").removesuffix(".xml").upper())
            if record:
                return 200, "application/xml", record["xml"].encode("utf-8")
            return 404, "text/plain", b"NoSuchKey"
        if host == BANXICO and self.command == "POST" and url.path == "/tipcamb/tipCamIHAction.do":
            form = dict(urllib.parse.parse_qsl(data.decode("latin-1")))
            day = lambda text: datetime.datetime.strptime(text, "%d/%m/%Y").date()
            begin, end = day(form["fechaInicial"]), day(form["fechaFinal"])
            with open(os.path.join(HERE, "banxico-fix.csv"), newline="") as source:
                rows = [r for r in csv.DictReader(source) if begin <= datetime.date.fromisoformat(r["fecha"]) <= end]
            cells = "".join("<tr><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>" % (
                datetime.date.fromisoformat(r["fecha"]).strftime("%d/%m/%Y"), r["fix"], r["dof"], r["pagos"]) for r in rows)
            page = ("<html><body><table><tr class=\"renglonTituloColumnas\"><td>Fecha</td><td>FIX 2/</td><td>Publicación DOF 3/</td>"
                    "<td>Para pagos 4/</td></tr>%s</table></body></html>") % cells
            return 200, "text/html; charset=ISO-8859-1", page.encode("latin-1")
        return 404, "text/plain", b"Ruta fuera del stand-in"

    def authorized(self):
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        expires = self.server.tokens.get(token)
        return expires is not None and expires > datetime.datetime.now(datetime.timezone.utc)

    @staticmethod
    def record(r):
        return {"uuid": r["uuid"], "selloCFD": r["sello"], "emisorRfc": r["emisor"], "receptorRfc": r["receptor"],
                "numeroCertificado": r["noCertificado"], "fechaTimbrado": r["fechaTimbrado"], "statusSAT": "Vigente",
                "urlXml": "https://%s/%s.xml" % (SW_FILES, r["uuid"])}

    @staticmethod
    def json(status, value):
        return status, "application/json; charset=utf-8", json.dumps(value).encode("utf-8")


def main():
    arguments = argparse.ArgumentParser()
    arguments.add_argument("--state", required=True)
    arguments.add_argument("--port", type=int, default=0)
    options = arguments.parse_args()
    state = os.path.abspath(options.state)
    os.makedirs(state, exist_ok=True)
    path = lambda name: os.path.join(state, name)
    with open(os.path.join(HERE, "standin.json"), encoding="utf-8") as source:
        config = json.load(source)
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", path("ca.key"), "-out", path("ca.pem"), "-days", "30",
            "-subj", "/CN=SolvoTec stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", path("server.key"), "-out", path("server.csr"), "-subj", "/CN=solvotec-standin")
    with open(path("server.ext"), "w") as extensions:
        extensions.write("subjectAltName=%s\nextendedKeyUsage=serverAuth\n" % ",".join("DNS:" + h for h in (FINKOK, SW, SW_API, SW_FILES, BANXICO)))
    openssl("x509", "-req", "-in", path("server.csr"), "-CA", path("ca.pem"), "-CAkey", path("ca.key"), "-CAcreateserial",
            "-out", path("server.pem"), "-days", "30", "-extfile", path("server.ext"))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(path("server.pem"), path("server.key"))
    server.stamper, server.config, server.tokens = Stamper(state, config), config, {}
    with open(path("port.tmp"), "w") as port:
        port.write(str(server.server_address[1]))
    os.replace(path("port.tmp"), path("port"))
    server.serve_forever()


if __name__ == "__main__":
    main()
