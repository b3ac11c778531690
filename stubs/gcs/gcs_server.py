#!/usr/bin/env python3
"""Stand-in for the Google Cloud Storage JSON API, enough for Google.Cloud.Storage.V1's client as
GoogleCloudDiskShadow uses it (object metadata and ranged media reads). It serves the files under
a folder as objects: <folder>/<bucket>/<object name>. The client reaches it through its emulator
detection: STORAGE_EMULATOR_HOST=127.0.0.1:<port>.

Usage: gcs_server.py <port> <folder>   (listens on 127.0.0.1 only)
"""
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit, parse_qs

ROOT = sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        match = re.search(r"/b/([^/]+)/o/(.+)$", url.path)
        path = match and os.path.join(ROOT, unquote(match.group(1)), unquote(match.group(2)))
        if not path or not os.path.isfile(path):
            return self.answer(404, b'{"error": {"code": 404, "message": "Not Found"}}')
        size = os.path.getsize(path)
        if parse_qs(url.query).get("alt") != ["media"]:
            meta = {"kind": "storage#object", "bucket": unquote(match.group(1)),
                    "name": unquote(match.group(2)), "size": str(size)}
            return self.answer(200, json.dumps(meta).encode())
        start, end = 0, size - 1
        ranged = re.match(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if ranged:
            start = int(ranged.group(1))
            end = min(int(ranged.group(2) or end), end)
            if start > end:
                return self.answer(416, b"")
        with open(path, "rb") as f:
            f.seek(start)
            body = f.read(end - start + 1)
        headers = {"Content-Range": f"bytes {start}-{end}/{size}"} if ranged else {}
        self.answer(206 if ranged else 200, body, "application/octet-stream", headers)

    def answer(self, code, body, kind="application/json", headers=None):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
