#!/usr/bin/env python3
"""Stand-in for the game's login server: on loopback, answers a POST to /ticket with a fresh random
ticket when the body is the SHA-256 of the body of the release in the feed folder it serves, and
with 403 otherwise. Prints each ticket it issues.
Usage: admission.py FEED [PORT]"""
import hashlib, http.server, secrets, sys

feed = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 48172

class Admission(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        with open(feed + '/release.txt', 'rb') as release:
            body = release.read().split(b'\n', 1)[1]
        digest = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if self.path != '/ticket' or digest != hashlib.sha256(body).hexdigest().encode():
            self.send_error(403, 'Admission refused')
            return
        ticket = secrets.token_hex(16)
        print(ticket, flush=True)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(ticket.encode())

http.server.HTTPServer(('127.0.0.1', port), Admission).serve_forever()
