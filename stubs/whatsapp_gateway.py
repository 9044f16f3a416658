#!/usr/bin/env python3
"""Small working replacement for the WhatsApp gateway that WhatsAppDispatcher posts the wa_outbox rows to: the address in
wa_gateway_cfg.base_url, which the WhatsApp settings save (SaveWhatsAppSettingsAsync) points at it.

POST (any path) takes the dispatcher's multipart/form-data: phones (the sender's international number), account, doctype
("text" or "document"), recipient, message, token, and document_file (the PDF) with a document. It refuses, with HTTP 200
and {"status": false, "message": ...}, a sender that is not one of its accounts, a token that is not that sender's, a
recipient that is not "+" and 8 to 15 digits, another doctype, and a document without its file. It keeps what it accepts
in memory and answers {"status": true, "id": N, "message": "sent"}.
GET /messages lists the accepted messages (a document's name, size and SHA-256 in place of its bytes).

Start: python3 stubs/whatsapp_gateway.py [PORT] [SENDER:TOKEN ...]
       (or WHATSAPP_STUB_PORT and WHATSAPP_STUB_ACCOUNTS, space-separated; defaults 8094 and 966500000001:pritezo-token)
"""
import hashlib, json, os, re, sys
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

accounts, messages = {}, []


class Gateway(BaseHTTPRequestHandler):
    def answer(self, data):
        body = json.dumps(data, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if urlsplit(self.path).path != "/messages":
            return self.answer({"status": False, "message": "not found"})
        self.answer({"status": True, "messages": messages})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        form = BytesParser(policy=HTTP).parsebytes(b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        fields, document = {}, None
        for part in form.iter_parts() if form.is_multipart() else []:
            name = part.get_param("name", header="content-disposition")
            if name == "document_file":
                document = (part.get_filename(), part.get_payload(decode=True))
            else:
                fields[name] = part.get_payload(decode=True).decode()
        sender = fields.get("phones", "").lstrip("+")
        if sender not in accounts:
            return self.answer({"status": False, "message": "unknown sender"})
        if fields.get("token") != accounts[sender]:
            return self.answer({"status": False, "message": "invalid token"})
        if not re.fullmatch(r"\+\d{8,15}", fields.get("recipient", "")):
            return self.answer({"status": False, "message": "invalid recipient"})
        if fields.get("doctype") not in ("text", "document") or (fields["doctype"] == "document") != (document is not None):
            return self.answer({"status": False, "message": "invalid doctype"})
        message = {"id": len(messages) + 1, "sender": sender, "account": fields.get("account"), "doctype": fields["doctype"],
                   "recipient": fields["recipient"], "message": fields.get("message", "")}
        if document:
            message |= {"document": document[0], "size": len(document[1]), "sha256": hashlib.sha256(document[1]).hexdigest()}
        messages.append(message)
        self.answer({"status": True, "id": message["id"], "message": "sent"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("WHATSAPP_STUB_PORT", "8094"))
    pairs = sys.argv[2:] or os.environ.get("WHATSAPP_STUB_ACCOUNTS", "966500000001:pritezo-token").split()
    accounts.update(pair.split(":", 1) for pair in pairs)
    ThreadingHTTPServer(("127.0.0.1", port), Gateway).serve_forever()
