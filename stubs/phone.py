"""Stand-in for the IP desk phone's web interface (Yealink, Fanvil or Snom); the phone is a device
and is not rebuilt. It checks Basic credentials and prints the dial command it was sent.

usage: python3 stubs/phone.py PORT USERNAME PASSWORD   (listens on 127.0.0.1:PORT)
"""
import base64
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT, USERNAME, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3]
EXPECTED = "Basic " + base64.b64encode(f"{USERNAME}:{PASSWORD}".encode()).decode()


class Phone(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.headers.get("Authorization") != EXPECTED:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="phone"')
        else:
            self.send_response(200)
            print(self.path, flush=True)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, format, *args):
        pass


HTTPServer(("127.0.0.1", PORT), Phone).serve_forever()
