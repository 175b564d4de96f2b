#!/usr/bin/env python3
# Stand-in for the update server's version.json (https://updates.example/version.json):
# serves the given JSON file at /version.json over HTTP on 127.0.0.1, read anew on every request.
import argparse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=8765)
args.add_argument("--file", required=True)
opts = args.parse_args()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/version.json":
            self.send_error(404)
            return
        with open(opts.file, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", opts.port), Handler).serve_forever()
