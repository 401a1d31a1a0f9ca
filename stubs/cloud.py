#!/usr/bin/env python3
"""A stand-in of the shop's cloud service, for trying the till's cloud mode on one machine.
It is not the service itself: it answers only the two calls the till makes (src/Cloud.cs):
  POST /password  user=ID&password=PW  -> 200 "ok" or "wrong" (404 for an unknown user)
  POST /card      card=CODE            -> 200 the owner's user id, empty for an unknown card
The accounts come from a file, one tab-separated line each: user id, password, card.
It is read again on each call, so it can be edited while this runs.
Usage: python3 stubs/cloud.py PORT ACCOUNTS_FILE   (listens on 127.0.0.1 only)
Then set cloud_url=http://127.0.0.1:PORT in the till's settings.txt."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs


def accounts():
    rows = {}
    with open(sys.argv[2], encoding='utf-8') as f:
        for line in f:
            p = line.rstrip('\r\n').split('\t') + ['', '']
            if p[0]:
                rows[p[0]] = (p[1], p[2].strip())
    return rows


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        n = int(self.headers.get('Content-Length') or 0)
        q = parse_qs(self.rfile.read(n).decode('utf-8'), keep_blank_values=True)
        form = {k: v[0] for k, v in q.items()}
        acc = accounts()
        if self.path == '/password':
            a = acc.get(form.get('user', ''))
            if a is None:
                return self.answer(404, 'unknown user')
            return self.answer(200, 'ok' if a[0] == form.get('password') else 'wrong')
        if self.path == '/card':
            code = form.get('card', '').strip()
            return self.answer(200, next((u for u, a in acc.items() if code and a[1] == code), ''))
        self.answer(404, 'no such call')

    def answer(self, status, text):
        body = text.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
