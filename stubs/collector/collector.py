#!/usr/bin/env python3
"""
Stands in for the sample collector's web server and the Nextcloud share it hands out, as the
program calls them (Core/Samples/Collector.cs, SampleQueue.cs, CrashReport.Send.cs,
App/Engine/HelpSender.cs, HelpersList.cs, CrashReportWindow's contact form):

  GET  /cw/zbieracz.php?i=<install>&t=<unix>&s=<hex HMAC-SHA256(key, "install|unix")>
       checks the signature with the key from settings.json (the program's Collector.AppKey) and
       answers the JSON Collector.Parse reads: state, enabled, message, note, type/url/token of the
       share, max_mb, limits, tester/sink (per install), txtest, analysis, crash.
  PUT  /public.php/dav/files/<token>/<name>   stores the body in <dir>/share/<name> (WebDAV PUT)
  GET/HEAD on a share path                    reads a stored file back
  HEAD/GET /kontakt/, /en/contact/            the author's contact page (probe and form)
  GET  /download/adds/CwDecoder/pomogli.json  the helpers list from settings.json
  HEAD /                                      any answer with a Date header (NetClock)

All over https with a self-signed certificate for 127.0.0.1 made here with openssl
(<dir>/cert.pem); the program trusts it through SSL_CERT_FILE. settings.json is read on every
request, so a run can change the state by rewriting it. Every request goes to <dir>/requests.log.

    python3 collector.py DIR [--port N]      prints "port N" once listening
"""
import hashlib
import hmac
import json
import os
import subprocess
import sys
import threading
import time
import urllib.parse
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULTS = {
    "key": "APP_KEY_PLACEHOLDER",   # the key the program signs with (Collector.AppKey)
    "token": "cwshare",
    "state": "open",                # open | busy | closed | hidden | halted
    "enabled": True,
    "message": "",
    "note": "",
    "max_mb": 25,
    "testers": [],                  # installs answered with tester: true
    "sinks": [],                    # installs answered with sink: true
    "limits": None,                 # {"gap_min":…, "per_day":…, …} or null for the program's own
    "txtest": {"allowed": True, "limit": 5, "languages": "en"},
    "analysis": {"sdr": True, "free_mb": 15, "max_mb": 25, "tester_max_mb": 95},
    "crash": "",                    # "form": crash reports only through the contact form
    "helpers": [{"name": "Stub", "call": "N0STUB"}],
    "max_skew_s": 86400,
}

DIR = "."
LOCK = threading.Lock()


def settings():
    path = os.path.join(DIR, "settings.json")
    s = dict(DEFAULTS)
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            s.update(json.load(f))
    return s


def make_cert():
    cert, key = os.path.join(DIR, "cert.pem"), os.path.join(DIR, "key.pem")
    if not (os.path.exists(cert) and os.path.exists(key)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                        "-keyout", key, "-out", cert, "-subj", "/CN=127.0.0.1",
                        "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost"],
                       check=True, capture_output=True)
    return cert, key


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "collector-stub/1"

    def log_message(self, fmt, *args):
        pass

    def log(self, code, extra=""):
        with LOCK, open(os.path.join(DIR, "requests.log"), "a", encoding="utf-8") as f:
            f.write(f"{time.strftime('%H:%M:%S')} {self.command} {self.path} {code}"
                    f" {self.headers.get('User-Agent', '')}{extra}\n")

    def answer(self, code, body=b"", ctype="text/plain; charset=utf-8", extra=""):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)
        self.log(code, extra)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                n = int(self.rfile.readline().split(b";")[0], 16)
                if n == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(n)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length", "0")))

    def share_path(self, s, path):
        """Local file for /public.php/dav/files/<token>/<name>, or None for another token."""
        prefix = "/public.php/dav/files/"
        if not path.startswith(prefix):
            return None
        token, _, rest = path[len(prefix):].partition("/")
        if urllib.parse.unquote(token) != s["token"]:
            return None
        parts = [urllib.parse.unquote(p) for p in rest.split("/") if p]
        if any(p in (".", "..") or "/" in p for p in parts):
            return None
        return os.path.join(DIR, "share", *parts)

    # --- the collector's configuration ---
    def config(self, s, query):
        q = urllib.parse.parse_qs(query)
        install, unix, sig = (q.get(k, [""])[0] for k in ("i", "t", "s"))
        want = hmac.new(s["key"].encode(), f"{install}|{unix}".encode(), hashlib.sha256).hexdigest()
        if not install or not hmac.compare_digest(want, sig.lower()):
            return self.answer(403, '{"error":"bad signature"}', "application/json")
        try:
            if abs(time.time() - int(unix)) > s["max_skew_s"]:
                return self.answer(403, '{"error":"clock"}', "application/json")
        except ValueError:
            return self.answer(400, '{"error":"t"}', "application/json")
        host = self.headers.get("Host", f"127.0.0.1:{self.server.server_port}")
        out = {"type": "nextcloud", "url": f"https://{host}", "token": s["token"],
               "state": s["state"], "enabled": s["enabled"], "max_mb": s["max_mb"],
               "tester": install in s["testers"], "sink": install in s["sinks"]}
        for k in ("message", "note", "crash"):
            if s[k]:
                out[k] = s[k]
        for k in ("limits", "txtest", "analysis"):
            if s[k] is not None:
                out[k] = s[k]
        self.answer(200, json.dumps(out), "application/json", f" install={install} state={s['state']}")

    def do_GET(self):
        s = settings()
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/cw/zbieracz.php":
            return self.config(s, url.query)
        if url.path.endswith("/pomogli.json"):
            return self.answer(200, json.dumps({"helpers": s["helpers"]}), "application/json")
        if url.path in ("/kontakt/", "/en/contact/"):
            subject = urllib.parse.parse_qs(url.query).get("your-subject", [""])[0]
            return self.answer(200, f"<html><body><h1>Kontakt</h1><p>{subject}</p></body></html>",
                               "text/html; charset=utf-8", f" subject={subject}")
        if url.path == "/":
            return self.answer(200, "collector stub")
        f = self.share_path(s, url.path)
        if f and os.path.isfile(f):
            with open(f, "rb") as fh:
                return self.answer(200, fh.read(), "application/octet-stream")
        self.answer(404, "not found")

    do_HEAD = do_GET

    def do_PUT(self):
        s = settings()
        data = self.body()
        f = self.share_path(s, urllib.parse.urlsplit(self.path).path)
        if f is None or f.endswith(os.sep + "share"):
            return self.answer(404, "no such share")
        os.makedirs(os.path.dirname(f), exist_ok=True)
        existed = os.path.exists(f)
        with open(f + ".part", "wb") as fh:
            fh.write(data)
        os.replace(f + ".part", f)
        self.answer(204 if existed else 201, "", extra=f" bytes={len(data)}")


def main():
    global DIR
    args = sys.argv[1:]
    if not args:
        sys.exit(__doc__)
    DIR = os.path.abspath(args[0])
    port = int(args[args.index("--port") + 1]) if "--port" in args else 0
    os.makedirs(os.path.join(DIR, "share"), exist_ok=True)
    cert, key = make_cert()
    httpd = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    httpd.daemon_threads = True
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    print(f"port {httpd.server_port}", flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
