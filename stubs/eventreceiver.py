#!/usr/bin/env python3
"""Stand-in for the event server behind the URL setting (P1), for this machine.

Answers each POST with 200 and appends its form fields, one line a request
(reasonID=20&dthora=...&unit=...&velo=...), to the file given.

Usage: eventreceiver.py <events file>
"""
import http.server
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('cp1252')
        with open(sys.argv[1], 'a') as f:
            f.write(urllib.parse.urlencode(urllib.parse.parse_qsl(body)) + '\n')
        self.send_response(200)
        self.send_header('Content-Length', '2')
        self.end_headers()
        self.wfile.write(b'OK')


if __name__ == '__main__':
    http.server.ThreadingHTTPServer(('127.0.0.1', 8080), Handler).serve_forever()
