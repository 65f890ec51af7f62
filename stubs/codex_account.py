#!/usr/bin/env python3
"""Stand-in for the ChatGPT account behind the Codex CLI (its sign-in and its usage server).

The real account can't be had here. Given a port, a CODEX_HOME folder and a usage file, this writes
the folder's auth.json (a sign-in dated now) and config.toml (chatgpt_base_url pointing here), then
serves GET /backend-api/wham/usage from the usage file, read again on every request, and 404
elsewhere. The usage file has the server's own shape with absolute reset times (reset_at, Unix
seconds); reset_after_seconds is computed at each request. A usage file that can't be read answers
500, as a failing server would.

Usage: python3 codex_account.py PORT CODEX_HOME USAGE_FILE
"""
import base64, http.server, json, os, sys, time


def jwt(claims):
    part = lambda value: base64.urlsafe_b64encode(json.dumps(value).encode()).rstrip(b"=").decode()
    return part({"alg": "none", "typ": "JWT"}) + "." + part(claims) + ".x"


def sign_in(home, port):
    os.makedirs(home, exist_ok=True)
    now = int(time.time())
    claims = {"email": "user@example.com", "exp": now + 30 * 86400, "iat": now,
              "https://api.openai.com/auth": {"chatgpt_plan_type": "plus", "chatgpt_account_id": "account-1",
                                              "chatgpt_user_id": "user-1"}}
    token = jwt(claims)
    auth = {"auth_mode": "chatgpt", "OPENAI_API_KEY": None,
            "tokens": {"id_token": token, "access_token": token, "refresh_token": "refresh", "account_id": "account-1"},
            "last_refresh": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(now))}
    with open(os.path.join(home, "auth.json"), "w") as file:
        json.dump(auth, file)
    with open(os.path.join(home, "config.toml"), "w") as file:
        file.write(f'chatgpt_base_url = "http://127.0.0.1:{port}/backend-api/"\n')


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/backend-api/wham/usage":
            return self.answer(404, {"error": "not found"})
        try:
            with open(self.server.usage_file) as file:
                usage = json.load(file)
            for name in ("primary_window", "secondary_window"):
                window = (usage.get("rate_limit") or {}).get(name)
                if window:
                    window["reset_after_seconds"] = max(0, int(window["reset_at"] - time.time()))
        except (OSError, ValueError, KeyError, TypeError, AttributeError) as error:
            return self.answer(500, {"error": str(error)})
        self.answer(200, usage)

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    port, home, usage_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.usage_file = usage_file
    sign_in(home, port)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
