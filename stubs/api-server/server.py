#!/usr/bin/env python3
"""Stand-in for the service's API server (shared/DESIGN.md), for tests and tries on machines
with no such server.

    python3 server.py --port PORT [--data data.json]

Serves, from the data file, the contract the app's ApiClient speaks: JSON with camelCase names,
answers wrapped as {"code", "message", "data"} (code 0 is success), HTTP 401 for a missing or
unknown token. Tokens are issued at login. Membership is a purchase: every account starts unpaid
(login answers isVip false, vip-connection-info refuses) until a test's own call to the
stand-in-only endpoint POST /stub/paid {"email", "vipEndTime", "mb"} marks it paid. Nothing in
the app calls that endpoint. State lives in memory for the life of the process.
"""
import argparse
import json
import os
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Store:
    def __init__(self, data):
        self.lock = threading.Lock()
        self.accounts = {account["email"].lower(): dict(account, paid=False, vipEndTime=None, mb=0)
                         for account in data["accounts"]}
        self.nodes = data["nodes"]
        self.version = data["version"]
        self.tokens = {}


def make_handler(store):
    class Handler(BaseHTTPRequestHandler):
        def reply(self, status, body):
            data = json.dumps(body, ensure_ascii=False).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def ok(self, data):
            self.reply(200, {"code": 0, "message": "ok", "data": data})

        def error(self, message):
            self.reply(200, {"code": 1, "message": message, "data": None})

        def body(self):
            length = int(self.headers.get("Content-Length", 0))
            try:
                value = json.loads(self.rfile.read(length) or b"{}")
            except ValueError:
                value = None
            return value if isinstance(value, dict) else {}

        def account(self):
            header = self.headers.get("Authorization", "")
            token = header[len("Bearer "):] if header.startswith("Bearer ") else ""
            with store.lock:
                email = store.tokens.get(token)
                account = store.accounts.get(email) if email else None
            if account is None:
                self.reply(401, {"code": 401, "message": "未登录或登录已过期。", "data": None})
            return account

        def do_GET(self):
            url = urlsplit(self.path)
            if url.path == "/node/list/v2":
                return self.ok({"items": [{"id": node["id"], "name": node["name"]} for node in store.nodes]})
            if url.path == "/user/info":
                account = self.account()
                if account is not None:
                    self.ok({"vipEndTime": account["vipEndTime"], "mb": account["mb"]})
                return None
            if url.path == "/app/version" and parse_qs(url.query).get("platform") == ["windows"]:
                return self.reply(200, store.version)
            return self.reply(404, {"code": 404, "message": "not found", "data": None})

        def do_PUT(self):
            if urlsplit(self.path).path != "/user/login":
                return self.reply(404, {"code": 404, "message": "not found", "data": None})
            request = self.body()
            with store.lock:
                account = store.accounts.get(str(request.get("email", "")).lower())
                if account is None or account["password"] != request.get("password"):
                    return self.error("邮箱或密码错误。")
                token = secrets.token_hex(16)
                store.tokens[token] = account["email"].lower()
            return self.ok({"token": token, "vipEndTime": account["vipEndTime"],
                            "isVip": account["paid"], "mb": account["mb"]})

        def do_POST(self):
            path = urlsplit(self.path).path
            if path == "/stub/paid":
                request = self.body()
                with store.lock:
                    account = store.accounts.get(str(request.get("email", "")).lower())
                    if account is None:
                        return self.error("账户不存在。")
                    account.update(paid=True, vipEndTime=request.get("vipEndTime"), mb=request.get("mb", 0))
                return self.ok({})
            if path != "/node/vip-connection-info/v2":
                return self.reply(404, {"code": 404, "message": "not found", "data": None})
            account = self.account()
            if account is None:
                return None
            if not account["paid"]:
                return self.error("会员已过期或未开通，请先购买会员。")
            node_id = self.body().get("id", -1)
            node = store.nodes[0] if node_id == -1 else next(
                (item for item in store.nodes if item["id"] == node_id), None)
            if node is None:
                return self.error("节点不存在。")
            return self.ok({"id": node["id"], "name": node["name"], "config": node["config"]})

        def log_message(self, *args):
            pass

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
    arguments = parser.parse_args()
    with open(arguments.data, encoding="utf-8") as handle:
        store = Store(json.load(handle))
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), make_handler(store))
    print(f"listening on http://127.0.0.1:{arguments.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
