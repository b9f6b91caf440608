#!/usr/bin/env python3
"""Stand-in for the maker's web servers: GET /v1/config answers {"GSProConnectorVersion": VERSION};
each POST to /v1/usage has its body printed and is answered 200.

    python3 stubs/hosts/web.py VERSION [PORT]   (port 8080 by default; set UNITY_WEB_HOST=http://127.0.0.1:PORT)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

version = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == '/v1/config':
            self.answer(200, json.dumps({'GSProConnectorVersion': version}).encode())
        else:
            self.answer(404, b'{}')

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if self.path == '/v1/usage':
            print('POST /v1/usage: ' + body.decode(errors='replace'), flush=True)
            self.answer(200, b'{}')
        else:
            self.answer(404, b'{}')


print(f'web stand-in on 127.0.0.1:{port}, version {version}', flush=True)
HTTPServer(('127.0.0.1', port), Handler).serve_forever()
