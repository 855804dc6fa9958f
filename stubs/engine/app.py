# Stand-in for the machining engine: a small local HTTP server that answers the requests the
# StepCam host sends (health, session, project open/save, access and update state, shutdown)
# and serves web/index.html. It does no CAM computation and writes no files.
import argparse
import json
import os
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
PAGE = os.path.join(HERE, "web", "index.html")
COOKIE = "stepcam_session"
SESSION_HEADERS = ("X-StepCam-Session",)

state = {
    "token": secrets.token_hex(16),
    "guard": "",
    "project": None,
    "currentUser": "",
    "access": None,
    "registration": None,
}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    server_version = "StandInEngine/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("engine: %s\n" % (fmt % args))

    # --- helpers -------------------------------------------------------------------------
    def send(self, status, body, content_type="application/json", headers=()):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def send_json(self, status, obj):
        self.send(status, json.dumps(obj))

    def forbidden(self):
        self.send_json(403, {"error": "forbidden"})

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def read_json(self):
        try:
            value = json.loads(self.read_body().decode("utf-8-sig") or "null")
        except (ValueError, UnicodeDecodeError):
            return None
        return value

    def header_session(self):
        return any(
            secrets.compare_digest(self.headers.get(name) or "", state["token"])
            for name in SESSION_HEADERS
        )

    def cookie_session(self):
        for part in (self.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == COOKIE and secrets.compare_digest(value, state["token"]):
                return True
        return False

    # --- GET -----------------------------------------------------------------------------
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/api/health":
            self.send(200, state["token"], "text/plain; charset=utf-8")
        elif url.path in ("/", "/index.html"):
            self.page(parse_qs(url.query).get("desktopToken", [""])[0])
        elif url.path == "/api/update/status":
            if not self.header_session():
                return self.forbidden()
            with lock:
                self.send_json(200, {
                    "guardToken": state["guard"],
                    "signupRequired": False,
                    "monitoringReady": True,
                    "currentUser": state["currentUser"],
                    "users": [],
                    "reason": "",
                })
        elif url.path == "/api/project/save":
            if not (self.header_session() or self.cookie_session()):
                return self.forbidden()
            with lock:
                project = state["project"] or {"schema": 1, "name": "untitled"}
            self.send(200, json.dumps(project, ensure_ascii=False, indent=2),
                      "application/octet-stream",
                      [("Content-Disposition", 'attachment; filename="project.stepcam"')])
        elif url.path == "/api/quit-status":
            self.send(200, '{"busy":false}')
        else:
            self.send_json(404, {"error": "not found"})

    def page(self, desktop_token):
        try:
            with open(PAGE, "rb") as f:
                body = f.read()
        except OSError:
            return self.send_json(500, {"error": "page missing"})
        headers = []
        if desktop_token and secrets.compare_digest(desktop_token, state["token"]):
            headers.append(("Set-Cookie",
                            "%s=%s; HttpOnly; SameSite=Strict; Path=/" % (COOKIE, state["token"])))
        self.send(200, body, "text/html; charset=utf-8", headers)

    # --- POST ----------------------------------------------------------------------------
    def do_POST(self):
        path = urlsplit(self.path).path
        if path == "/api/project/open":
            self.open_project(self.read_json())
        elif path == "/api/shutdown":
            self.read_body()
            if not self.header_session():
                return self.forbidden()
            self.send_json(200, {})
            self.wfile.flush()
            threading.Thread(target=self.server.shutdown, daemon=True).start()
        elif path == "/api/access/logout":
            self.read_body()
            with lock:
                state["currentUser"] = ""
            self.send_json(200, {"ok": True})
        elif path == "/api/access/register":
            body = self.read_json()
            with lock:
                state["registration"] = body
            self.send_json(200, {"ok": True})
        elif path == "/api/access-state":
            body = self.read_json()
            guard = self.headers.get("X-Access-Guard") or ""
            if not (self.header_session() and state["guard"]
                    and secrets.compare_digest(guard, state["guard"])):
                return self.forbidden()
            with lock:
                state["access"] = body
            self.send_json(200, {"ok": True})
        else:
            self.read_body()
            self.send_json(404, {"error": "not found"})

    def open_project(self, body):
        path = body.get("path") if isinstance(body, dict) else None
        if not isinstance(path, str) or not path:
            return self.send_json(400, {"error": "No project file was given."})
        if not os.path.isfile(path):
            return self.send_json(400, {"error": "Project file not found: %s" % path})
        try:
            with open(path, "rb") as f:
                project = json.loads(f.read().decode("utf-8-sig"))
        except (OSError, ValueError, UnicodeDecodeError) as error:
            return self.send_json(200, {
                "projectPath": path,
                "loadError": "Could not read project %s: %s" % (os.path.basename(path), error),
            })
        with lock:
            state["project"] = project
        self.send_json(200, {"projectPath": path, "loadError": None, "project": project})


def main():
    parser = argparse.ArgumentParser(description="Stand-in machining engine")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--guard", default="")
    parser.add_argument("--state", default="")
    args = parser.parse_args()
    state["guard"] = args.guard
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    sys.stderr.write("engine: stand-in listening on 127.0.0.1:%d\n" % args.port)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    server.server_close()
    sys.exit(0)


if __name__ == "__main__":
    main()
