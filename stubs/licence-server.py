#!/usr/bin/env python3
"""A stand-in for 话术宝's licence server that ALWAYS refuses.

Whatever path, key, machine code or saved credential it is sent, every POST (and GET) is answered
200 with {"ok": false, "forcedOffline": false, "message": "..."}, so no session it serves becomes
authorized. It listens on 127.0.0.1 and the port given as the first argument (default 47631), the
port in src/App.config, and logs nothing per request.

    python3 stubs/licence-server.py [PORT]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps(
    {"ok": False, "forcedOffline": False, "message": "授权服务拒绝：卡密无效或本机未授权。"},
    ensure_ascii=False,
).encode("utf-8")


class Refuse(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def _answer(self):
        # The body is read and discarded so keep-alive stays in step; an oversized one closes instead.
        length = int(self.headers.get("Content-Length") or 0)
        if length > 1 << 20:
            self.close_connection = True
        elif length > 0:
            self.rfile.read(length)
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_POST = _answer
    do_GET = _answer

    def log_message(self, format, *args):
        pass


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 47631
    server = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
    print("licence-server stand-in (always refusing) on 127.0.0.1:%d" % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
