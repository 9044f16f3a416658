#!/usr/bin/env python3
"""Stand-in for Google's sign-in (OAuth 2.0) and a small working replacement for Google Drive's file store, the two
outside servers GoogleDriveBackupService calls (GoogleDrive:AuthBaseUrl, GoogleDrive:TokenUrl, GoogleDrive:ApiBaseUrl).

Sign-in: GET /o/oauth2/v2/auth grants at once: it redirects to redirect_uri with a new code and the caller's state.
POST /token exchanges that code (grant_type=authorization_code, same redirect_uri) for an access and a refresh token, and
a refresh token (grant_type=refresh_token) for a new access token. Client ids and secrets are not checked.
Drive (v3, Bearer access token required): POST /upload/drive/v3/files?uploadType=multipart (metadata + media) or
uploadType=media, GET /drive/v3/files (every file, newest first; q, orderBy and pageSize are not read),
GET /drive/v3/files/ID (metadata; ?alt=media for the content), DELETE /drive/v3/files/ID.
Files are kept on disk: ID holds the content and ID.json the metadata.

Start: python3 stubs/google_drive_server.py [PORT] [FOLDER]
       (or GOOGLE_DRIVE_STUB_PORT, GOOGLE_DRIVE_STUB_DIR; defaults 8092 and /tmp/pritezo-drive)
"""
import json, os, re, secrets, sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

codes, refresh_tokens, access_tokens = {}, set(), set()
FOLDER = "/tmp/pritezo-drive"


class Google(BaseHTTPRequestHandler):
    def answer(self, status, data=None, body=None, content_type="application/json; charset=utf-8"):
        body = body if body is not None else b"" if data is None else json.dumps(data, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, reason):
        self.answer(status, {"error": {"code": status, "message": reason}})

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if method == "GET" and url.path == "/o/oauth2/v2/auth":
            code = secrets.token_hex(16)
            codes[code] = query["redirect_uri"]
            self.send_response(302)
            self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        if method == "POST" and url.path == "/token":
            form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
            if form.get("grant_type") == "authorization_code" and codes.pop(form.get("code"), None) == form.get("redirect_uri"):
                refresh = secrets.token_hex(16)
                refresh_tokens.add(refresh)
            elif form.get("grant_type") == "refresh_token" and form.get("refresh_token") in refresh_tokens:
                refresh = None
            else:
                return self.answer(400, {"error": "invalid_grant"})
            access = secrets.token_hex(16)
            access_tokens.add(access)
            token = {"access_token": access, "expires_in": 3599, "token_type": "Bearer", "scope": "https://www.googleapis.com/auth/drive.file"}
            return self.answer(200, token | ({"refresh_token": refresh} if refresh else {}))
        if self.headers.get("Authorization", "").removeprefix("Bearer ") not in access_tokens:
            return self.error(401, "Invalid Credentials")
        if method == "POST" and url.path == "/upload/drive/v3/files":
            meta, media = {"name": "Untitled"}, body
            if query.get("uploadType") == "multipart":
                boundary = re.search(r'boundary="?([^";]+)', self.headers["Content-Type"])[1].encode()
                parts = [p.partition(b"\r\n\r\n")[2][:-2] for p in body.split(b"--" + boundary)[1:-1]]
                meta, media = json.loads(parts[0]), parts[1]
            file = {"kind": "drive#file", "id": secrets.token_hex(12), "name": meta.get("name", "Untitled"),
                    "mimeType": meta.get("mimeType", "application/octet-stream"), "size": str(len(media)),
                    "createdTime": datetime.now(timezone.utc).isoformat(timespec="milliseconds").replace("+00:00", "Z")}
            with open(os.path.join(FOLDER, file["id"]), "wb") as out:
                out.write(media)
            with open(os.path.join(FOLDER, file["id"] + ".json"), "w") as out:
                json.dump(file, out)
            return self.answer(200, file)
        if method == "GET" and url.path == "/drive/v3/files":
            files = [json.load(open(os.path.join(FOLDER, n))) for n in os.listdir(FOLDER) if n.endswith(".json")]
            return self.answer(200, {"kind": "drive#fileList", "files": sorted(files, key=lambda f: f["createdTime"], reverse=True)})
        found = re.fullmatch(r"/drive/v3/files/(\w+)", url.path)
        if found is None or not os.path.exists(os.path.join(FOLDER, found[1] + ".json")):
            return self.error(404, "File not found.")
        path = os.path.join(FOLDER, found[1])
        if method == "DELETE":
            os.remove(path)
            os.remove(path + ".json")
            return self.answer(204)
        if query.get("alt") == "media":
            return self.answer(200, body=open(path, "rb").read(), content_type="application/octet-stream")
        return self.answer(200, json.load(open(path + ".json")))

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("GOOGLE_DRIVE_STUB_PORT", "8092"))
    FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.environ.get("GOOGLE_DRIVE_STUB_DIR", FOLDER)
    os.makedirs(FOLDER, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", port), Google).serve_forever()
