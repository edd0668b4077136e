#!/usr/bin/env python3
# Stand-in for QRZ.com's XML callbook service (the address QrzClient posts to, Core/Qrz.cs) and for
# QRZ's flag images (TesterCard.cs). Answers from callbook.json beside it:
#   POST/GET username=&password=  -> a session key if the account and password match (SubExp says
#                                    "non-subscriber" for a free account), else the login error;
#   POST/GET s=<key>&callsign=    -> the station's record, "Not found: <call>", or a session error
#                                    for an unknown or expired key;
#   GET /img/<name>.png           -> a generated profile picture (the records' "image" field points here);
#   GET /flags/<ISO>.png          -> the country's flag drawn from its stripe colours.
# Use: python3 server.py [--port N] [--data callbook.json] [--session-s 3600]
#      prints "listening on <port>"; point the program at it with
#      CWDECODER_QRZ_URL=http://127.0.0.1:<port>/xml/current/ and settings.ini [QRZ] FlagsUrl=http://127.0.0.1:<port>/flags/
import argparse, json, os, secrets, struct, sys, threading, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=0)
ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "callbook.json"))
ap.add_argument("--session-s", type=float, default=3600)
args = ap.parse_args()
with open(args.data, encoding="utf-8") as f:
    DATA = json.load(f)
ACCOUNTS = {k.upper(): v for k, v in DATA.get("accounts", {}).items()}
CALLS = {k.upper(): v for k, v in DATA.get("callsigns", {}).items()}
FLAGS = {k.upper(): v for k, v in DATA.get("flags", {}).items()}
sessions = {}          # key -> (user, expiry time)
lock = threading.Lock()
stats = {"logins": 0, "lookups": 0}


def xml(inner, session):
    return ('<?xml version="1.0" encoding="utf-8" ?>\n<QRZDatabase version="1.34">\n' + inner
            + "<Session>" + session + "<GMTime>" + time.strftime("%a %b %d %H:%M:%S %Y", time.gmtime())
            + "</GMTime></Session>\n</QRZDatabase>\n")


def tag(name, value):
    return "<%s>%s</%s>" % (name, escape(str(value)), name)


def login(user, password):
    acc = ACCOUNTS.get(user.upper())
    if acc is None or acc.get("password") != password:
        return xml("", tag("Error", "Username/password incorrect"))
    key = secrets.token_hex(16)
    with lock:
        sessions[key] = (user.upper(), time.time() + args.session_s)
        stats["logins"] += 1
    return xml("", tag("Key", key) + tag("Count", stats["lookups"]) + tag("SubExp", acc.get("subexp", "non-subscriber")))


def lookup(key, call, base):
    with lock:
        s = sessions.get(key)
        if s is None:
            return xml("", tag("Error", "Invalid session key"))
        if s[1] < time.time():
            del sessions[key]
            return xml("", tag("Error", "Session Timeout"))
        stats["lookups"] += 1
    call = call.strip().upper()
    rec = CALLS.get(call)
    if rec is None:
        return xml("", tag("Error", "Not found: " + call) + tag("Key", key))
    fields = dict(rec, call=call)
    if fields.get("image", "") and "://" not in fields["image"]:
        fields["image"] = base + "/" + fields["image"].lstrip("/")
    body = "<Callsign>" + "".join(tag(k, v) for k, v in fields.items()) + "</Callsign>\n"
    return xml(body, tag("Key", key))


def png(w, h, pixel):
    raw = b"".join(b"\0" + b"".join(bytes(pixel(x, y)) for x in range(w)) for y in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw, 1)) + chunk(b"IEND", b""))


def rgb(c):
    c = c.lstrip("#")
    return (int(c[0:2], 16), int(c[2:4], 16), int(c[4:6], 16))


def flag(iso):
    stripes = FLAGS.get(iso.upper())
    if not stripes:
        return None
    cols = [rgb(c) for c in stripes]
    return png(48, 32, lambda x, y: cols[y * len(cols) // 32])


def photo(name):
    # a picture made from the name: its hash picks two colours for a diagonal gradient
    hsh = zlib.crc32(name.encode())
    a, b = rgb("%06x" % (hsh & 0xFFFFFF)), rgb("%06x" % ((hsh >> 8) ^ 0x5A5A5A))
    w, h = 150, 100
    return png(w, h, lambda x, y: tuple(int(a[i] + (b[i] - a[i]) * (x + y) / (w + h)) for i in range(3)))


class H(BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        sys.stderr.write("qrz stub: " + (fmt % a) + "\n")

    def send(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self, form):
        u = urlparse(self.path)
        if u.path.startswith("/img/") and u.path.endswith(".png"):
            return self.send(200, photo(u.path[5:-4]), "image/png")
        if u.path.startswith("/flags/") and u.path.endswith(".png"):
            f = flag(u.path[7:-4])
            return self.send(200, f, "image/png") if f else self.send(404, b"no flag", "text/plain")
        form = {**{k: v[-1] for k, v in parse_qs(u.query).items()}, **form}
        base = "http://" + (self.headers.get("Host") or "127.0.0.1")
        if "username" in form:
            out = login(form.get("username", ""), form.get("password", ""))
        elif "s" in form:
            out = lookup(form["s"], form.get("callsign", ""), base)
        else:
            out = xml("", tag("Error", "Username / password required"))
        self.send(200, out.encode("utf-8"), "text/xml; charset=utf-8")

    def do_GET(self):
        self.answer({})

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n).decode("utf-8", "replace")
        self.answer({k: v[-1] for k, v in parse_qs(body, keep_blank_values=True).items()})


srv = ThreadingHTTPServer(("127.0.0.1", args.port), H)
print("listening on %d" % srv.server_address[1], flush=True)
try:
    srv.serve_forever()
except KeyboardInterrupt:
    pass
