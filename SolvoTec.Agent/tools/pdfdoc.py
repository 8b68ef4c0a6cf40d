"""Shared by the three renderers: reads the render-input.json the agent writes and draws a one-page
PDF of the document's data (Python standard library only)."""
import json
import sys
import xml.etree.ElementTree as ET

CFDI = "{http://www.sat.gob.mx/cfd/4}"
PAGOS = "{http://www.sat.gob.mx/Pagos20}"
TFD = "{http://www.sat.gob.mx/TimbreFiscalDigital}"


def lines_of(kind, data):
    root = ET.fromstring(data["xml"].encode("utf-8"))
    emisor, receptor = root.find(CFDI + "Emisor"), root.find(CFDI + "Receptor")
    a = root.attrib
    title = {"draft": "BORRADOR SIN VALIDEZ FISCAL", "stamped": "CFDI 4.0 - TIMBRADO EN AMBIENTE DE PRUEBAS",
             "payment": "RECIBO ELECTRONICO DE PAGO (PAGOS 2.0) - AMBIENTE DE PRUEBAS"}[kind]
    out = [(14, title), (10, ""),
           (10, "Serie/Folio: %s%s   Fecha: %s   Tipo: %s" % (a.get("Serie", ""), a.get("Folio", ""), a.get("Fecha", ""), a.get("TipoDeComprobante", ""))),
           (10, "Emisor: %s  %s  Regimen %s" % (emisor.get("Rfc"), emisor.get("Nombre"), emisor.get("RegimenFiscal"))),
           (10, "Receptor: %s  %s  CP %s  Uso %s" % (receptor.get("Rfc"), receptor.get("Nombre"), receptor.get("DomicilioFiscalReceptor"), receptor.get("UsoCFDI"))),
           (10, "Sucursal: %s   Cliente: %s   Documento: %s" % (data.get("branch"), data.get("client"), data.get("document"))), (10, "")]
    if kind == "payment":
        for pago in root.iter(PAGOS + "Pago"):
            out.append((10, "Pago %s  Forma %s  Moneda %s  Monto %s" % (pago.get("FechaPago"), pago.get("FormaDePagoP"), pago.get("MonedaP"), pago.get("Monto"))))
            for d in pago.iter(PAGOS + "DoctoRelacionado"):
                out.append((9, "  Documento %s %s  Parcialidad %s  Saldo anterior %s  Pagado %s  Insoluto %s" % (
                    d.get("Folio"), d.get("IdDocumento"), d.get("NumParcialidad"), d.get("ImpSaldoAnt"), d.get("ImpPagado"), d.get("ImpSaldoInsoluto"))))
        totales = root.find(".//" + PAGOS + "Totales")
        out += [(10, ""), (10, "Monto total de pagos: %s" % (totales.get("MontoTotalPagos") if totales is not None else ""))]
    else:
        out.append((10, "Cantidad  Clave  Unidad  Descripcion  Valor unitario  Importe"))
        for c in root.iter(CFDI + "Concepto"):
            out.append((9, "%s  %s  %s  %s  %s  %s" % (c.get("Cantidad"), c.get("ClaveProdServ"), c.get("ClaveUnidad"), c.get("Descripcion"), c.get("ValorUnitario"), c.get("Importe"))))
        impuestos = root.find(CFDI + "Impuestos")
        out += [(10, ""), (10, "Subtotal: %s %s" % (a.get("SubTotal"), a.get("Moneda"))),
                (10, "Impuestos trasladados: %s" % (impuestos.get("TotalImpuestosTrasladados", "0") if impuestos is not None else "0")),
                (10, "Total: %s %s" % (a.get("Total"), a.get("Moneda")))]
    stamp = root.find(".//" + TFD + "TimbreFiscalDigital")
    if stamp is not None:
        out += [(10, ""), (10, "UUID: %s" % stamp.get("UUID")), (10, "Fecha de timbrado: %s   PAC: %s" % (stamp.get("FechaTimbrado"), stamp.get("RfcProvCertif")))]
    if kind == "draft":
        out += [(10, ""), (10, "Documento no sellado ni timbrado: sin validez fiscal.")]
    return out


def pdf(lines):
    def text(value):
        return value.encode("cp1252", "replace").replace(b"\\", b"\\\\").replace(b"(", b"\\(").replace(b")", b"\\)")
    body = b"BT /F1 10 Tf 40 800 Td 14 TL\n"
    for size, line in lines[:52]:
        body += b"/F1 %d Tf (" % size + text(line[:110]) + b") Tj T*\n"
    body += b"ET\n"
    objects = [b"<< /Type /Catalog /Pages 2 0 R >>", b"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
               b"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
               b"<< /Length %d >>\nstream\n" % len(body) + body + b"endstream"]
    out, offsets = b"%PDF-1.4\n", []
    for number, obj in enumerate(objects, 1):
        offsets.append(len(out))
        out += b"%d 0 obj\n" % number + obj + b"\nendobj\n"
    xref = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1) + b"".join(b"%010d 00000 n \n" % o for o in offsets)
    return out + b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)


def main(kind):
    if len(sys.argv) != 3:
        sys.exit("uso: %s render-input.json salida.pdf" % sys.argv[0])
    with open(sys.argv[1], encoding="utf-8") as source:
        data = json.load(source)
    with open(sys.argv[2], "wb") as target:
        target.write(pdf(lines_of(kind, data)))
