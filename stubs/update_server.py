#!/usr/bin/env python3
"""Stand-in for the PRITEZO update server (Updates:ServerUrl) that SystemUpdateDiscoveryService asks for releases and
SystemUpdateInstallerService downloads them from.

It serves the release files kept in FOLDER/<channel>/ (one folder per channel, such as FOLDER/stable/). A file counts as
a release when its name holds a version (the last run of dotted numbers, as in PRITEZO-ERP-1.31.0.zip); its size and
SHA-256 are computed from the file each time the list is asked for.

  GET /releases?channel=stable   -> [{"version", "file", "downloadUrl", "bytes", "sha256", "importance", "mandatoryAfter"}]
                                    (the fields of the update agent's ReleaseInfo; oldest first; [] for an unknown channel)
  GET /files/<channel>/<file>    -> the file itself (application/zip for .zip files)

Start: python3 stubs/update_server.py PORT FOLDER
"""
import hashlib, json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

VERSION = re.compile(r"\d+(?:\.\d+)+")


def releases(channel, host):
    folder = os.path.join(ROOT, os.path.basename(channel))
    found = []
    for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        path = os.path.join(folder, name)
        versions = VERSION.findall(os.path.splitext(name)[0])
        if not versions or not os.path.isfile(path):
            continue
        with open(path, "rb") as f:
            sha256 = hashlib.sha256(f.read()).hexdigest()
        found.append({"version": versions[-1], "file": name, "downloadUrl": f"http://{host}/files/{quote(channel)}/{quote(name)}",
                      "bytes": os.path.getsize(path), "sha256": sha256, "importance": "normal", "mandatoryAfter": None})
    return sorted(found, key=lambda r: [int(n) for n in r["version"].split(".")])


class UpdateServer(BaseHTTPRequestHandler):
    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.strip("/").split("/")]
        if parts == ["releases"]:
            channel = parse_qs(url.query).get("channel", ["stable"])[0]
            return self.send(200, json.dumps(releases(channel, self.headers["Host"])).encode(), "application/json")
        if len(parts) == 3 and parts[0] == "files":
            path = os.path.join(ROOT, os.path.basename(parts[1]), os.path.basename(parts[2]))
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.send(200, f.read(), "application/zip" if path.endswith(".zip") else "application/octet-stream")
        self.send(404, b'{"message":"not found"}', "application/json")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ROOT = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), UpdateServer).serve_forever()
