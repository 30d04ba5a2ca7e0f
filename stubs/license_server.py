"""Stand-in for the outside licence server. It always refuses: activation answers "invalid"
naming the key, the revocation check answers "revoked", and it signs nothing.
Usage: python3 license_server.py PORT (listens on 127.0.0.1)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        if form.get("action", [""])[0] == "activate":
            key = form.get("key", [""])[0]
            reply = {"status": "invalid", "message": "Chave de licença %s recusada." % key}
        else:
            reply = {"status": "revoked"}
        body = json.dumps(reply, separators=(",", ":"), ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
