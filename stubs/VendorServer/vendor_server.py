# Stand-in for the vendor's update and licence server (local trials only): serves installers from a folder, refuses every licence.
"""Usage: python3 vendor_server.py --port 8765 --folder DIR

Installers are files named <name>-<version>.exe or .msi in DIR (e.g. DersProgrami-Setup-1.2.0.exe);
release notes come from the .txt file with the same base name, when present.
"""
import argparse
import datetime
import hashlib
import json
import os
import re
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

INSTALLER = re.compile(r"^.+-(\d+(?:\.\d+)+)\.(?:exe|msi)$", re.IGNORECASE)


def installers(folder):
    """(version tuple, file name) for every installer in the folder."""
    found = []
    for name in os.listdir(folder):
        match = INSTALLER.match(name)
        if match and os.path.isfile(os.path.join(folder, name)):
            found.append((tuple(int(p) for p in match.group(1).split(".")), name))
    return found


class Handler(BaseHTTPRequestHandler):
    folder = "."

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        names = dict((n, v) for v, n in installers(self.folder))
        if url.path == "/api/client/update-manifest":
            if not names:
                return self.send_json(503, {"message": "Sunucuda yayimlanmis kurulum paketi yok."})
            version, name = max((v, n) for n, v in names.items())
            path = os.path.join(self.folder, name)
            with open(path, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            notes_path = os.path.splitext(path)[0] + ".txt"
            notes = ""
            if os.path.isfile(notes_path):
                with open(notes_path, encoding="utf-8") as f:
                    notes = f.read().strip()
            stat = os.stat(path)
            host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_address[1]
            return self.send_json(200, {
                "latestVersion": ".".join(str(p) for p in version),
                "downloadUrl": "http://%s/downloads/%s" % (host, urllib.parse.quote(name)),
                "downloadFileName": name,
                "releaseNotes": notes,
                "publishedAtUtc": datetime.datetime.fromtimestamp(stat.st_mtime, datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
                "packageSha256": sha,
                "packageSizeBytes": stat.st_size,
            })
        name = urllib.parse.unquote(url.path[len("/downloads/"):]) if url.path.startswith("/downloads/") else None
        if name in names:
            path = os.path.join(self.folder, name)
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(os.path.getsize(path)))
            self.end_headers()
            with open(path, "rb") as f:
                self.wfile.write(f.read())
            return
        self.send_json(404, {"message": "Bulunamadi."})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/api/license/activate", "/api/license/validate"):
            return self.send_json(403, {"message": "Lisans reddedildi: bu yerel deneme sunucusu lisans vermez."})
        self.send_json(404, {"message": "Bulunamadi."})


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the vendor's update and licence server.")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--folder", required=True)
    args = parser.parse_args()
    Handler.folder = os.path.abspath(args.folder)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Listening on http://127.0.0.1:%d, installers from %s" % (args.port, Handler.folder), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
