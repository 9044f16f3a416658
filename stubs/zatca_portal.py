#!/usr/bin/env python3
"""Stand-in for ZATCA's e-invoicing portal (the Fatoora API, Accept-Version V2) that ZatcaOnboardingService,
ZatcaComplianceTestService and ZatcaProductionSubmissionService call under the base URL of each environment
(Zatca:Environments; ZATCA's are .../e-invoicing/simulation, /developer-portal and /core; any prefix is served here).

  POST {base}/compliance                  header OTP (6 digits), body {"csr": base64 of the PEM CSR}: checks the CSR's
                                          signature and secp256k1 key and issues a compliance certificate (the CSR's
                                          subject and extensions, signed by this stand-in's own test CA).
  POST {base}/production/csids            Basic auth with the compliance CSID, body {"compliance_request_id"}: issues the
                                          production certificate for the same key once an invoice (388) and a credit
                                          note (381) of each profile the CSR's title names (1100: standard, simplified)
                                          passed compliance/invoices.
  Both answer as ZATCA does: {requestID, dispositionMessage: "ISSUED", binarySecurityToken, secret}, the token being the
  base64 text of the certificate's base64 DER, used with the secret as Basic auth.
  POST {base}/compliance/invoices         compliance CSID, body {invoiceHash, uuid, invoice: base64 XML}
  POST {base}/invoices/reporting/single   production CSID, Clearance-Status: 0, simplified invoices: REPORTED
  POST {base}/invoices/clearance/single   production CSID, Clearance-Status: 1, standard invoices: CLEARED + clearedInvoice
  Each invoice is checked: its hash (SHA-256 of the inclusive C14N of the invoice without ext:UBLExtensions,
  cac:Signature and the QR reference) against invoiceHash and the signature's DigestValue; the ECDSA signature over that
  hash against the certificate in the XML, which must be the CSID the request authenticates with; the QR's TLV tags 1-9
  against the XML (seller, VAT number, time, total, VAT, hash, signature, public key, the certificate's signature).
  A failed check answers 400 with validationResults.errorMessages and NOT_REPORTED / NOT_CLEARED. State is in memory.

Start: python3 stubs/zatca_portal.py [PORT]   (or ZATCA_STUB_PORT; default 8093). Needs the cryptography package
(Debian: python3-cryptography).
"""
import base64, hashlib, io, json, os, re, secrets, sys
import xml.etree.ElementTree as ET
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography import x509
from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.x509.oid import NameOID

NS = {"ext": "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2",
      "cac": "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
      "cbc": "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
      "ds": "http://www.w3.org/2000/09/xmldsig#"}
DER = serialization.Encoding.DER
CA_KEY = ec.generate_private_key(ec.SECP256K1())
CA_NAME = x509.Name([x509.NameAttribute(NameOID.COUNTRY_NAME, "SA"), x509.NameAttribute(NameOID.COMMON_NAME, "PRITEZO test ZATCA CA")])
CA = (x509.CertificateBuilder().subject_name(CA_NAME).issuer_name(CA_NAME).public_key(CA_KEY.public_key())
      .serial_number(x509.random_serial_number()).not_valid_before(datetime.now(timezone.utc) - timedelta(days=1))
      .not_valid_after(datetime.now(timezone.utc) + timedelta(days=3650))
      .add_extension(x509.BasicConstraints(ca=True, path_length=None), critical=True).sign(CA_KEY, hashes.SHA256()))
csids, request_ids = {}, [1234567890000]


def issue(csr, kind):
    now = datetime.now(timezone.utc)
    builder = (x509.CertificateBuilder().subject_name(csr.subject).issuer_name(CA.subject).public_key(csr.public_key())
               .serial_number(x509.random_serial_number()).not_valid_before(now - timedelta(minutes=1)).not_valid_after(now + timedelta(days=365)))
    for extension in csr.extensions:
        builder = builder.add_extension(extension.value, extension.critical)
    certificate = builder.sign(CA_KEY, hashes.SHA256())
    request_ids[0] += 1
    token = base64.b64encode(base64.b64encode(certificate.public_bytes(DER))).decode()
    secret = secrets.token_urlsafe(24)
    csids[token] = {"secret": secret, "certificate": certificate, "csr": csr, "kind": kind, "request_id": str(request_ids[0]), "passed": set()}
    return {"requestID": request_ids[0], "tokenType": "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3",
            "dispositionMessage": "ISSUED", "binarySecurityToken": token, "secret": secret, "errors": None}


def profiles(csr):  # the CSR's title (invoice types, e.g. 1100): 01 = standard, 02 = simplified
    device = csr.extensions.get_extension_for_class(x509.SubjectAlternativeName).value.get_values_for_type(x509.DirectoryName)[0]
    title = device.get_attributes_for_oid(NameOID.TITLE)[0].value
    return [profile for profile, flag in zip(("01", "02"), title) if flag == "1"]


def unsigned(element):  # what the invoice hash leaves out
    return element.tag in ("{%s}UBLExtensions" % NS["ext"], "{%s}Signature" % NS["cac"]) or (
        element.tag == "{%s}AdditionalDocumentReference" % NS["cac"] and element.findtext("cbc:ID", namespaces=NS) == "QR")


def canonical(data):
    """Inclusive canonical XML (C14N 1.0 and 1.1 give the same bytes for these documents) of the invoice without the
    unsigned parts. Namespace declarations stay where the document made them; each namespace has one prefix."""
    declared, pending, root = {}, [], None
    for event, item in ET.iterparse(io.BytesIO(data), events=("start-ns", "start")):
        if event == "start-ns":
            pending.append(item)
        else:
            declared[item], pending, root = pending, [], root if root is not None else item

    def text(value, attribute=False):
        value = value.replace("&", "&amp;").replace("<", "&lt;")
        if attribute:
            return value.replace('"', "&quot;").replace("\t", "&#x9;").replace("\n", "&#xA;").replace("\r", "&#xD;")
        return value.replace(">", "&gt;").replace("\r", "&#xD;")

    def write(element, scope, out):
        own = {prefix: uri for prefix, uri in declared[element] if scope.get(prefix) != uri}
        scope = {**scope, **own}
        prefixes = {uri: prefix for prefix, uri in scope.items()}

        def name(tag):
            if not tag.startswith("{"):
                return tag
            uri, local = tag[1:].split("}")
            return f"{prefixes[uri]}:{local}" if prefixes[uri] else local
        attributes = sorted(element.attrib.items(), key=lambda a: (a[0][1:].split("}")[0] if a[0].startswith("{") else "", a[0].split("}")[-1]))
        out.append("<" + name(element.tag) + "".join(f' xmlns{":" + p if p else ""}="{text(u, True)}"' for p, u in sorted(own.items()))
                   + "".join(f' {name(k)}="{text(v, True)}"' for k, v in attributes) + ">" + text(element.text or ""))
        for child in element:
            if not unsigned(child):
                write(child, scope, out)
            out.append(text(child.tail or ""))
        out.append(f"</{name(element.tag)}>")
    out = []
    write(root, {}, out)
    return "".join(out).encode()


def tlv(data):
    fields, i = {}, 0
    while i + 1 < len(data):
        fields[data[i]] = data[i + 2:i + 2 + data[i + 1]]
        i += 2 + data[i + 1]
    return fields


def check(data, root, claimed_hash, certificate):
    errors = []
    digest = hashlib.sha256(canonical(data)).digest()
    digest64 = base64.b64encode(digest).decode()
    if claimed_hash != digest64:
        errors.append(("invalid-invoice-hash", "The invoice hash API body does not match the (calculated) Hash of the XML"))
    if root.findtext(".//ds:Reference[@Id='invoiceSignedData']/ds:DigestValue", namespaces=NS) != digest64:
        errors.append(("signed-invoice-hash", "The invoice hash in the signature does not match the (calculated) Hash of the XML"))
    signature = root.findtext(".//ds:SignatureValue", default="", namespaces=NS)
    if base64.b64decode(root.findtext(".//ds:X509Certificate", default="", namespaces=NS)) != certificate.public_bytes(DER):
        errors.append(("signing-certificate", "The invoice is not signed with the certificate of the CSID the request uses"))
    else:
        try:
            certificate.public_key().verify(base64.b64decode(signature), digest, ec.ECDSA(hashes.SHA256()))
        except (InvalidSignature, ValueError):
            errors.append(("invalid-signature", "The invoice's ECDSA signature does not verify against its certificate and hash"))
    qr = tlv(base64.b64decode(root.findtext("cac:AdditionalDocumentReference[cbc:ID='QR']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject", default="", namespaces=NS)))
    party = "cac:AccountingSupplierParty/cac:Party/"
    expected = {1: root.findtext(party + "cac:PartyLegalEntity/cbc:RegistrationName", default="", namespaces=NS).encode(),
                2: root.findtext(party + "cac:PartyTaxScheme/cbc:CompanyID", default="", namespaces=NS).encode(),
                4: root.findtext("cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount", default="", namespaces=NS).encode(),
                5: root.findtext("cac:TaxTotal/cbc:TaxAmount", default="", namespaces=NS).encode(),
                6: digest64.encode(), 7: signature.encode(),
                8: certificate.public_key().public_bytes(DER, serialization.PublicFormat.SubjectPublicKeyInfo), 9: certificate.signature}
    issued = root.findtext("cbc:IssueDate", default="", namespaces=NS) + "T" + root.findtext("cbc:IssueTime", default="", namespaces=NS)
    for tag in range(1, 10):
        matches = qr.get(tag, b"").decode(errors="replace").startswith(issued) if tag == 3 else qr.get(tag) == expected[tag]
        if not matches:
            errors.append(("qr-code", f"QR code tag {tag} does not match the invoice"))
    return errors


class Portal(BaseHTTPRequestHandler):
    def answer(self, status, body=None):
        data = b"" if body is None else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def csid(self, kind):  # the CSID of the request's Basic auth (binarySecurityToken:secret)
        try:
            token, secret = base64.b64decode(self.headers.get("Authorization", "").removeprefix("Basic ")).decode().split(":", 1)
        except ValueError:
            return None
        found = csids.get(token)
        return found if found and found["secret"] == secret and found["kind"] == kind else None

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or "null")
        path = self.path.split("?")[0]
        if self.headers.get("Accept-Version") != "V2":
            return self.answer(400, {"code": "Invalid-Request", "message": "Accept-Version V2 is required"})
        if path.endswith("/compliance/invoices"):
            return self.invoice(body, "COMPLIANCE", None)
        if path.endswith("/invoices/reporting/single"):
            return self.invoice(body, "PRODUCTION", "02")
        if path.endswith("/invoices/clearance/single"):
            return self.invoice(body, "PRODUCTION", "01")
        if path.endswith("/compliance"):
            return self.compliance(body)
        if path.endswith("/production/csids"):
            return self.production(body)
        return self.answer(404)

    def compliance(self, body):
        if not re.fullmatch(r"\d{6}", self.headers.get("OTP", "")):
            return self.answer(400, {"errors": [{"code": "Invalid-OTP", "message": "The provided OTP is invalid"}]})
        try:
            csr = x509.load_pem_x509_csr(base64.b64decode(body["csr"]))
            valid = csr.is_signature_valid and isinstance(csr.public_key(), ec.EllipticCurvePublicKey) and csr.public_key().curve.name == "secp256k1"
            profiles(csr)
        except (KeyError, TypeError, ValueError, IndexError, x509.ExtensionNotFound):
            valid = False
        if not valid:
            return self.answer(400, {"errors": [{"code": "Invalid-CSR", "message": "The CSR is not a signed secp256k1 request with ZATCA's extensions"}]})
        return self.answer(200, issue(csr, "COMPLIANCE"))

    def production(self, body):
        csid = self.csid("COMPLIANCE")
        if csid is None:
            return self.answer(401)
        if str((body or {}).get("compliance_request_id")) != csid["request_id"]:
            return self.answer(400, {"code": "Invalid-Request-ID", "message": "The compliance request ID is not the CSID's"})
        missing = [f"{profile}/{code}" for profile in profiles(csid["csr"]) for code in ("388", "381") if (profile, code) not in csid["passed"]]
        if missing:
            return self.answer(400, {"code": "Missing-ComplianceSteps", "message": "Compliance invoices still to pass: " + ", ".join(missing)})
        return self.answer(200, issue(csid["csr"], "PRODUCTION"))

    def invoice(self, body, kind, route_profile):
        csid = self.csid(kind)
        if csid is None:
            return self.answer(401)
        try:
            data = base64.b64decode(body["invoice"])
            root = ET.fromstring(data)
        except (KeyError, TypeError, ValueError, ET.ParseError):
            return self.answer(400, {"code": "Invalid-Request", "message": "invoice is not base64 XML"})
        type_code = root.find("cbc:InvoiceTypeCode", NS)
        profile = (type_code.get("name", "") if type_code is not None else "")[:2]
        errors = check(data, root, body.get("invoiceHash"), csid["certificate"])
        if route_profile is not None and profile != route_profile:
            errors.append(("invoice-type", "Standard invoices (01) are cleared and simplified ones (02) reported"))
        if route_profile is not None and self.headers.get("Clearance-Status") != ("1" if route_profile == "01" else "0"):
            errors.append(("clearance-status", "The Clearance-Status header does not match the endpoint"))
        results = {"infoMessages": [] if errors else [{"type": "INFO", "code": "XSD_ZATCA_VALID", "category": "XSD validation",
                                                        "message": "Complied with UBL 2.1 standards in line with ZATCA specifications", "status": "PASS"}],
                   "warningMessages": [], "status": "ERROR" if errors else "PASS",
                   "errorMessages": [{"type": "ERROR", "code": code, "category": "INVOICE_ERRORS", "message": message, "status": "ERROR"} for code, message in errors]}
        cleared = profile == "01"
        answer = {"validationResults": results, "clearanceStatus" if cleared else "reportingStatus":
                  ("NOT_CLEARED" if cleared else "NOT_REPORTED") if errors else ("CLEARED" if cleared else "REPORTED")}
        if errors:
            return self.answer(400, answer)
        if kind == "COMPLIANCE":
            csid["passed"].add((profile, type_code.text))
        if cleared:
            answer["clearedInvoice"] = body["invoice"]
        return self.answer(200, answer)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("ZATCA_STUB_PORT", "8093"))
    ThreadingHTTPServer(("127.0.0.1", port), Portal).serve_forever()
