#!/usr/bin/env python3
"""Stand-in for the licence-key server that License.cs talks to (not the real service).

Serves the three POST paths the program calls under /v1/customer-portal/license-keys/
(validate, activate, deactivate) on 127.0.0.1 and always refuses: it knows no key, so every
request gets the answer an unknown key gets, HTTP 404 with a JSON body. Point the program at it
with LIFEBOAT_LICENSE_API=http://127.0.0.1:<port>. Usage: license-server.py [port] (default 8787).
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/v1/customer-portal/license-keys/"
OPS = ("validate", "activate", "deactivate")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.startswith(PREFIX) and self.path[len(PREFIX):] in OPS:
            self.answer(404, {"type": "ResourceNotFound", "detail": "Not found"})
        else:
            self.answer(404, {"detail": "Not Found"})

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
