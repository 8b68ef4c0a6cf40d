#!/usr/bin/env bash
# Makes a sandbox CSD for the PELNOTRO test issuer AAA010101AAA, since SAT's CA can't be had: a CA made here signs
# it (RFC in x500UniqueIdentifier, 20-digit serial, digitalSignature, encrypted PKCS#8 key, valid from 5 days ago),
# then writes its CSD config JSON, the stand-in's Finkok demo credentials (from standin.json) and the
# FullAgentProfile JSON that the agent reads in FinkokDemoFull mode.
# Usage: stubs/make-csd.sh <artifacts root>   (writes <artifacts root>/finkok-demo/)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$(cd "${1:?artifacts root}" && pwd)/finkok-demo"
rfc=AAA010101AAA serial=30001000000500001234
mkdir -p "$out" && cd "$out"
printf '%s\n' 'csd-demo-pass' > "$rfc-password.txt"
openssl req -x509 -newkey rsa:2048 -nodes -keyout csd-ca.key -out csd-ca.pem -days 3650 -subj "/CN=SolvoTec stand-in CSD CA" \
  -addext basicConstraints=critical,CA:TRUE 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout csd.pem -out csd.csr 2>/dev/null \
  -subj "/CN=EMPRESA DEMO SA DE CV/x500UniqueIdentifier=$rfc \/ XAXX010101000/OU=Demo"
cat > ca.cnf <<'CNF'
[ca]
default_ca = csd
[csd]
database = index.txt
new_certs_dir = .
serial = serial
policy = any
default_md = sha256
[any]
commonName = optional
[ext]
basicConstraints = critical,CA:FALSE
keyUsage = critical,digitalSignature,nonRepudiation
CNF
: > index.txt
printf '%s' "$serial" | od -An -tx1 | tr -d ' \n' > serial
openssl ca -batch -config ca.cnf -preserveDN -notext -extensions ext -cert csd-ca.pem -keyfile csd-ca.key -in csd.csr -out csd-cert.pem \
  -startdate "$(date -u -d '-5 days' +%y%m%d%H%M%SZ)" -enddate "$(date -u -d '+2 years' +%y%m%d%H%M%SZ)" 2>/dev/null
openssl x509 -in csd-cert.pem -outform DER -out "$rfc.cer"
openssl pkcs8 -topk8 -in csd.pem -outform DER -v2 aes-256-cbc -passout "file:$rfc-password.txt" -out "$rfc.key"
rm -f csd.pem csd.csr ca.cnf index.txt* serial* [0-9A-F]*.pem
python3 - "$out" "$rfc" "$serial" "$here/standin.json" <<'PY'
import hashlib, json, os, sys
out, rfc, serial, standin = sys.argv[1:]
path = lambda name: os.path.join(out, name)
def write(name, value):
    with open(path(name), "w", encoding="utf-8") as target:
        json.dump(value, target, indent=2)
write("csd-config.json", {"environment": "Finkok-demo", "realCsdDemoEnabled": True, "expectedRfc": rfc,
    "certificateFile": path(rfc + ".cer"), "keyFile": path(rfc + ".key"), "passwordFile": path(rfc + "-password.txt"),
    "expectedCertificateSha256": hashlib.sha256(open(path(rfc + ".cer"), "rb").read()).hexdigest().upper(), "expectedSerial": serial})
write("credentials.json", json.load(open(standin, encoding="utf-8"))["finkok"])
write("profile.json", {"enabled": True, "provider": "Finkok-demo", "endpoint": "https://demo-facturacion.finkok.com/servicios/soap/stamp",
    "credentialsPath": path("credentials.json"), "csdConfigs": {rfc: path("csd-config.json")}})
PY
echo "$out/profile.json"
