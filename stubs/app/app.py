# Stand-in for the email agent: serves a small dashboard page on 127.0.0.1:8765 until it is stopped.
from http.server import BaseHTTPRequestHandler, HTTPServer

PAGE = b"<html><head><title>Email Agent</title></head><body><h1>Email Agent dashboard</h1></body></html>"


class Dashboard(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(PAGE)))
        self.end_headers()
        self.wfile.write(PAGE)


HTTPServer(("127.0.0.1", 8765), Dashboard).serve_forever()
