#!/usr/bin/env python3
# Stand-in for Gallavia's update server, part 2: serves a feed folder made by Publisher.cs over HTTPS on localhost.
# A Range request "bytes=a-" or "bytes=a-b" is answered with 206 and Content-Range "bytes a-b/size".
# Usage: server.py <feed folder> <port> <cert.pem> <key.pem>
import http.server, os, re, ssl, sys

folder, port, cert, key = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]

class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=folder, **kwargs)

    def do_GET(self):
        path = self.translate_path(self.path)
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if not m or not os.path.isfile(path):
            return super().do_GET()
        size = os.path.getsize(path)
        first, last = int(m[1]), min(int(m[2] or size - 1), size - 1)
        if first > last:
            return self.send_error(416)
        with open(path, "rb") as f:
            f.seek(first)
            data = f.read(last - first + 1)
        self.send_response(206)
        self.send_header("Content-Range", f"bytes {first}-{last}/{size}")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

server = http.server.ThreadingHTTPServer(("localhost", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
