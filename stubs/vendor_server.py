#!/usr/bin/env python3
"""Stand-in for the vendor's server (licences, activation, registration uploads, calibration
library): a small HTTP server on 127.0.0.1 that serves GET requests from a folder and stores the
body of POST and PUT requests there. It is also the product's licence server, so every licence
request (activation codes, user licences, chip ban and expanded-library lookups) is refused,
whatever the folder holds.

usage: vendor_server.py FOLDER [PORT]   (the program reaches it with AlternateIP = 127.0.0.1:PORT)
"""
import http.server
import os
import sys
import urllib.parse

LICENCE_REQUESTS = ("/_activation/", "/license.draverix", "/banned.draverix", "/expanded.draverix")


class Handler(http.server.BaseHTTPRequestHandler):
    def request_path(self):
        return urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)

    def local_path(self):
        full = os.path.realpath(os.path.join(ROOT, self.request_path().lstrip("/")))
        return full if full.startswith(ROOT + os.sep) else None

    def refused(self):
        if any(part in self.request_path() for part in LICENCE_REQUESTS):
            self.send_error(403, "Licence refused")
            return True
        return False

    def do_GET(self):
        if self.refused():
            return
        path = self.local_path()
        if path is None or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.refused():
            return
        path = self.local_path()
        if path is None:
            self.send_error(403)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(body)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_PUT = do_POST


if __name__ == "__main__":
    ROOT = os.path.realpath(sys.argv[1])
    os.makedirs(ROOT, exist_ok=True)
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8093
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
