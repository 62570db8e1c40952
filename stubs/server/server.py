#!/usr/bin/env python3
"""Stand-in for FastCat's remote servers on 127.0.0.1 (Python standard library only).

    python3 stubs/server/server.py PORT DATA_DIR

- GET /<file>: a file under DATA_DIR: the update feed pc_update.txt and the installer it
  names, and cdn-cgi/trace (region trace, lines key=value such as loc=CN).
- GET /__down?bytes=N: N bytes (speed test download).
- POST /__up: reads the whole body, answers with a server-timing header whose
  delivery_rate is the body's size over its read time in bytes/s (speed test upload).
- POST /upload: saves the body with its X-Fastcat-* headers under DATA_DIR/uploads.
"""
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else '.')


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        pass

    def reply(self, code, body=b'', headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() == 'chunked':
            size = 0
            while True:
                n = int(self.rfile.readline().split(b';')[0].strip() or b'0', 16)
                if n == 0:
                    self.rfile.readline()
                    return size
                while n:
                    got = len(self.rfile.read(min(n, 65536)))
                    if not got:
                        return size
                    size += got
                    n -= got
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == '/__down':
            n = int(parse_qs(url.query).get('bytes', ['0'])[0])
            self.send_response(200)
            self.send_header('Content-Length', str(n))
            self.end_headers()
            chunk = bytes(65536)
            try:
                while n > 0:
                    self.wfile.write(chunk[:min(n, len(chunk))])
                    n -= len(chunk)
            except OSError:
                self.close_connection = True
            return
        file = os.path.realpath(os.path.join(DATA, url.path.lstrip('/')))
        if not file.startswith(DATA + os.sep) or not os.path.isfile(file):
            return self.reply(404, b'not found')
        with open(file, 'rb') as f:
            self.reply(200, f.read())

    def do_POST(self):
        path = urlparse(self.path).path
        if path == '/__up':
            start = time.monotonic()
            body = self.read_body()
            size = body if isinstance(body, int) else len(body)
            rate = int(size / max(time.monotonic() - start, 1e-6))
            return self.reply(200, b'', [('server-timing', 'cfL4;desc="?proto=TCP&delivery_rate=%d"' % rate)])
        if path == '/upload':
            body = self.read_body()
            folder = os.path.join(DATA, 'uploads')
            os.makedirs(folder, exist_ok=True)
            name = os.path.join(folder, '%s-%d.log' % (time.strftime('%Y%m%d-%H%M%S'), time.monotonic_ns()))
            head = ''.join('%s: %s\n' % (k, v) for k, v in self.headers.items() if k.lower().startswith('x-fastcat-'))
            with open(name, 'wb') as f:
                f.write(head.encode() + b'\n' + body)
            return self.reply(200, b'OK')
        self.reply(404, b'not found')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
