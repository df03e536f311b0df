#!/usr/bin/env python3
"""Stand-in for the program's servers: the config mirrors, the offline panel's config host and
the icon CDN, none of which exists here.

A plain HTTP proxy on 127.0.0.1: the program, its HttpClients and aria2c reach it through the
http_proxy / https_proxy settings. Every request is answered from a folder of sample data, by
the host and path of the requested URL: http://HOST/PATH is ROOT/HOST/PATH (404 when missing).
GET and HEAD, with Content-Length and single byte ranges; CONNECT is refused, so https mirrors
fail at once. --rate caps the bytes sent per second, so that a large download takes a while.

    python3 stubs/server.py --root DIR [--port N] [--rate BYTES]   (prints "listening on PORT")
"""
import argparse
import http.server
import mimetypes
import os
import re
import time
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    root = "."
    rate = 0

    def do_CONNECT(self):
        self.send_error(405, "CONNECT is refused")

    def do_HEAD(self):
        self.serve(with_body=False)

    def do_GET(self):
        self.serve(with_body=True)

    def serve(self, with_body):
        url = urllib.parse.urlsplit(self.path)
        host = url.hostname or (self.headers.get("Host") or "").split(":")[0]
        parts = [p for p in urllib.parse.unquote(url.path).split("/") if p not in ("", ".", "..")]
        file_path = os.path.join(self.root, host, *parts)
        if not host or not os.path.isfile(file_path):
            self.send_error(404)
            return
        size = os.path.getsize(file_path)
        start, end = 0, size - 1
        match = re.fullmatch(r"bytes=(\d*)-(\d*)", self.headers.get("Range") or "")
        if match and size > 0:
            if match.group(1):
                start = int(match.group(1))
                end = min(int(match.group(2) or end), end)
            elif match.group(2):
                start = max(0, size - int(match.group(2)))
            if start > end:
                self.send_error(416)
                return
            self.send_response(206)
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        else:
            self.send_response(200)
        self.send_header("Content-Type", mimetypes.guess_type(file_path)[0] or "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        self.end_headers()
        if with_body:
            with open(file_path, "rb") as f:
                f.seek(start)
                left = end - start + 1
                while left > 0:
                    chunk = f.read(min(left, 65536))
                    self.wfile.write(chunk)
                    left -= len(chunk)
                    if self.rate:
                        time.sleep(len(chunk) / self.rate)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--rate", type=int, default=0)
    args = parser.parse_args()
    Handler.root = os.path.abspath(args.root)
    Handler.rate = args.rate
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
