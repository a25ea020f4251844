"""Shared start-up for the HTTP stand-ins in this folder (not a stand-in itself).

serve() adds --port to a stand-in's arguments and serves its handler on 127.0.0.1, one thread per
request, until interrupted. Handler adds small helpers to answer JSON, HTML or bytes.
"""
import argparse
import http.server
import json


class Handler(http.server.BaseHTTPRequestHandler):
    # Every reply carries its Content-Length, so connections stay open between requests; with
    # HTTP/1.0 closes, .NET's client saw some concurrent requests end before their response.
    protocol_version = "HTTP/1.1"
    options = None  # the parsed command line, set by serve()

    def reply(self, status, body, content_type):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def reply_json(self, status, value):
        self.reply(status, json.dumps(value, ensure_ascii=False), "application/json; charset=UTF-8")

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        return json.loads(self.rfile.read(length) or b"{}")


def serve(handler, parser: argparse.ArgumentParser, default_port: int):
    parser.add_argument("--port", type=int, default=default_port, help="port on 127.0.0.1")
    handler.options = parser.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", handler.options.port), handler)
    print(f"{parser.prog} listening on http://127.0.0.1:{handler.options.port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
