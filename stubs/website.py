#!/usr/bin/env python3
# STAND-IN for the product's web site (IIS), which can't run here. It listens on 127.0.0.1 only,
# prints each call that the service's remote call sends (the method and its parameters) and
# answers success. It does no survey work.
# usage: python3 stubs/website.py PORT
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        params = dict(urllib.parse.parse_qsl(body))
        method = params.pop('method', '')
        print(method, ' '.join('%s=%s' % item for item in params.items()), flush=True)
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.end_headers()
        self.wfile.write(b'OK')


HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
