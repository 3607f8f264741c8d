#!/usr/bin/env python3
"""Stand-in for the restaurant web app's server, which can't be had here.

HTTPS on localhost: /dashboard and /orders (each with a <title> and links that exercise the
shell's link policy) and the print-job API of the print agent, jobs kept in memory.
  GET  /api/print-agent/jobs            Bearer token -> JSON array of jobs not yet done, or 401
  POST /api/print-agent/jobs/{id}/done  Bearer token -> marks the job done, or 401
  POST /api/print-agent/jobs            {"printer", "text"} -> queues a job (the web app does this
                                        when an order is placed), answers {"id": n}
Each request is logged with its User-Agent.
usage: server.py PORT CERTFILE KEYFILE TOKEN
"""
import http.server, json, re, ssl, sys, threading

PORT, CERT, KEY, TOKEN = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
jobs, lock = [], threading.Lock()

PAGES = {
    "/dashboard": ("لوحة المطعم", """<a href="/orders">الطلبات</a>
<a href="/orders" target="_blank">الطلبات في نافذة جديدة</a>
<a href="https://example.org/">موقع خارجي</a>
<a href="tel:+966500000000">اتصال</a>
<a href="file:///etc/passwd">ملف محلي</a>"""),
    "/orders": ("الطلبات", '<a href="/dashboard">لوحة المطعم</a>'),
}


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s [%s]\n" % (self.command, self.path, self.headers.get("User-Agent", "")))

    def reply(self, code, body, kind="application/json"):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if self.headers.get("Authorization") == "Bearer " + TOKEN:
            return True
        self.reply(401, '{"error": "unknown device token"}')
        return False

    def do_GET(self):
        if self.path in PAGES:
            title, body = PAGES[self.path]
            self.reply(200, "<html><head><title>%s</title></head><body>%s</body></html>" % (title, body), "text/html")
        elif self.path == "/api/print-agent/jobs":
            if self.authorized():
                with lock:
                    self.reply(200, json.dumps([j for j in jobs if not j["done"]], ensure_ascii=False))
        else:
            self.reply(404, '{"error": "not found"}')

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        done = re.fullmatch(r"/api/print-agent/jobs/(\d+)/done", self.path)
        if self.path == "/api/print-agent/jobs":
            job = json.loads(body or b"{}")
            with lock:
                jobs.append({"id": len(jobs) + 1, "printer": job.get("printer", ""), "text": job.get("text", ""), "done": False})
                self.reply(200, json.dumps({"id": len(jobs)}))
        elif done:
            if self.authorized():
                with lock:
                    found = [j for j in jobs if j["id"] == int(done.group(1))]
                    for j in found:
                        j["done"] = True
                self.reply(200 if found else 404, "{}")
        else:
            self.reply(404, '{"error": "not found"}')


server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
