"""Stand-in for the download engine (app/app/main.py), a separate Python web application that is
not part of this repository. It only answers the launcher: HEAD and GET on / with 200, on the
HOST and PORT the launcher gives it."""
import os
from http.server import BaseHTTPRequestHandler, HTTPServer

PAGE = b"<html><body><h1>SolviNix engine stand-in</h1><p>The download engine is not part of this repository.</p></body></html>"


class Handler(BaseHTTPRequestHandler):
    def do_HEAD(self):
        self.send_response(200 if self.path == "/" else 404)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(PAGE)))
        self.end_headers()

    def do_GET(self):
        self.do_HEAD()
        if self.path == "/":
            self.wfile.write(PAGE)


HTTPServer((os.environ.get("HOST", "127.0.0.1"), int(os.environ.get("PORT", "8081"))), Handler).serve_forever()
