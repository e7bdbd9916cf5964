#!/usr/bin/env python3
"""Stand-in for the server's web site and for its patch server: serves a folder over HTTP on 127.0.0.1.
A POST (the launcher's cheat reports and heartbeats) is printed and appended, one JSON line each, to
<folder>/received/<path>.jsonl, which a GET reads back.   usage: serve.py <folder> <port>"""
import http.server, os, sys, functools

root, port = os.path.abspath(sys.argv[1]), int(sys.argv[2])

class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        name = self.path.strip("/").replace("/", "_") or "root"
        os.makedirs(os.path.join(root, "received"), exist_ok=True)
        with open(os.path.join(root, "received", name + ".jsonl"), "a") as f:
            f.write(body + "\n")
        print("POST", self.path, body, flush=True)
        self.send_response(204)
        self.end_headers()

http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=root)).serve_forever()
