#!/usr/bin/env python3
"""Stand-in for the public speed-test edge the program's SpeedTester talks to, run on this
machine: GET /__down?bytes=N sends N bytes, POST /__up reads and discards the request body, and
GET /cdn-cgi/trace reports the client's address in key=value lines.
Usage: speedtest-server.py [HOST] [PORT]"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CHUNK = bytes(65536)
LIMIT = 1_000_000_000


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, body, content_type="text/plain"):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/__down":
            try:
                size = int(parse_qs(url.query).get("bytes", ["0"])[0])
            except ValueError:
                return self.send_error(400, "bytes must be a number")
            if size < 0 or size > LIMIT:
                return self.send_error(400, "bytes out of range")
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(size))
            self.send_header("Cache-Control", "no-store")
            self.end_headers()
            while size > 0:
                part = CHUNK[:min(size, len(CHUNK))]
                self.wfile.write(part)
                size -= len(part)
        elif url.path == "/cdn-cgi/trace":
            lines = [f"h={self.headers.get('Host', '')}", f"ip={self.client_address[0]}", f"http={self.request_version.lower()}",
                     "loc=ZZ", "colo=LOCAL", f"uag={self.headers.get('User-Agent', '')}"]
            self.reply(("\n".join(lines) + "\n").encode())
        else:
            self.send_error(404)

    def do_POST(self):
        if urlparse(self.path).path != "/__up":
            return self.send_error(404)
        remaining = int(self.headers.get("Content-Length", "0"))
        while remaining > 0:
            data = self.rfile.read(min(remaining, 1 << 20))
            if not data:
                break
            remaining -= len(data)
        self.reply(b"OK")


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        # A client that stops a transfer early (the test's phase ended) is not an error.
        if not isinstance(sys.exc_info()[1], ConnectionError):
            super().handle_error(request, client_address)


if __name__ == "__main__":
    host = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
    Server((host, port), Handler).serve_forever()
