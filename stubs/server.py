#!/usr/bin/env python3
"""Stand-in for the maker's web server (update check and error reports), for local runs and tests.

    python3 stubs/server.py PORT DIR

Bound to 127.0.0.1. GET serves the files under DIR (the version file is DIR/renamer/version.json).
POST /report stores each request, its Content-Type line and body, as a new numbered file in
DIR/reports and answers 200; a POST to any other path answers 404.
"""
import functools
import http.server
import os
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        if self.path.split("?")[0] != "/report":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        folder = os.path.join(self.directory, "reports")
        os.makedirs(folder, exist_ok=True)
        n = len(os.listdir(folder))
        while True:
            n += 1
            try:
                f = open(os.path.join(folder, "%04d.txt" % n), "xb")
                break
            except FileExistsError:
                pass
        with f:
            f.write(b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\n\n" + body)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


if __name__ == "__main__":
    port, root = int(sys.argv[1]), sys.argv[2]
    http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=root)).serve_forever()
