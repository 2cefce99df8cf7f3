#!/usr/bin/env python3
"""Stand-in for the sing-box program, which no package registry serves.

Tests and runs on machines without the real program copy this file into the app's sing-box/
folder as sing-box.exe with its run bit. It understands only what the app uses:

    sing-box.exe run -c FILE

A FILE that is not valid JSON or has no "mixed-in" inbound is refused with a message and exit
code 1. Otherwise it listens on the mixed-in port (connections are accepted and closed; no traffic
is proxied) and serves the Clash API at experimental.clash_api.external_controller: GET /configs
gives the current mode, PATCH /configs {"mode": ...} sets it, starting from default_mode. It runs
until it is killed. A port already in use is an error exit, as with the real program.
"""
import json
import socket
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def fail(message):
    print(f"FATAL {message}", file=sys.stderr, flush=True)
    sys.exit(1)


def load_config(argv):
    if len(argv) != 4 or argv[1] != "run" or argv[2] != "-c":
        fail("usage: sing-box run -c FILE")
    try:
        with open(argv[3], encoding="utf-8") as handle:
            return json.load(handle)
    except (OSError, ValueError) as error:
        fail(f"decode config at {argv[3]}: {error}")


def listen_mixed(config):
    inbound = next((item for item in config.get("inbounds", [])
                    if isinstance(item, dict) and item.get("tag") == "mixed-in"), None)
    if inbound is None:
        fail('initialize inbound: missing inbound "mixed-in"')
    address = (inbound.get("listen", "127.0.0.1"), int(inbound.get("listen_port", 0)))
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    try:
        listener.bind(address)
    except OSError as error:
        fail(f"start inbound/mixed[mixed-in]: listen tcp {address[0]}:{address[1]}: {error.strerror}")
    listener.listen()

    def accept_forever():
        while True:
            connection, _ = listener.accept()
            connection.close()

    threading.Thread(target=accept_forever, daemon=True).start()


def serve_clash_api(config):
    clash_api = config.get("experimental", {}).get("clash_api", {})
    host, _, port = clash_api.get("external_controller", "127.0.0.1:9090").rpartition(":")
    state = {"mode": clash_api.get("default_mode", "Rule")}

    class Handler(BaseHTTPRequestHandler):
        def reply(self, status, body=None):
            data = b"" if body is None else json.dumps(body).encode()
            self.send_response(status)
            if body is not None:
                self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path != "/configs":
                return self.reply(404, {"message": "not found"})
            self.reply(200, {"mode": state["mode"]})

        def do_PATCH(self):
            if self.path != "/configs":
                return self.reply(404, {"message": "not found"})
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            except ValueError:
                return self.reply(400, {"message": "body invalid"})
            if isinstance(body.get("mode"), str):
                state["mode"] = body["mode"]
            self.reply(204)

        def log_message(self, *args):
            pass

    try:
        server = ThreadingHTTPServer((host, int(port)), Handler)
    except OSError as error:
        fail(f"start clash api: listen tcp {host}:{port}: {error.strerror}")
    print(f"INFO clash api listening at {host}:{port}", flush=True)
    server.serve_forever()


def main():
    config = load_config(sys.argv)
    if not isinstance(config, dict):
        fail("decode config: not an object")
    listen_mixed(config)
    serve_clash_api(config)


if __name__ == "__main__":
    main()
