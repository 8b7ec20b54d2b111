#!/usr/bin/env python3
# Stand-in for the release server that GetLatestVersion asks for the latest version.
# The real server can't be reached from here: this one serves version.json beside it, on this machine.
#   python3 stubs/release-server.py [port]          (port 8765 by default)
#   LATEST_VERSION_URL=http://localhost:8765/release/version.json  (set for the service)
import http.server
import pathlib
import sys

VERSION_FILE = pathlib.Path(__file__).with_name("version.json")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/release/version.json":
            self.send_error(404)
            return
        body = VERSION_FILE.read_bytes()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
http.server.HTTPServer(("localhost", port), Handler).serve_forever()
