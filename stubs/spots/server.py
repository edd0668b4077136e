#!/usr/bin/env python3
# Stand-in for the four public spot services SpotSources.FetchAsync reads (Core/SpotSources.cs):
# POTA (/spot/activator), SOTA (/api/spots/-<hours>/all/all), DXSummit (/api/v1/spots?limit=N) and
# DXHeat (/source/spots/?a=N&b=<band m>...&m=<mode>). It holds the spots of spots.json beside it
# (read again on every request, so edits show at once), dates each one from its age at the stub's
# start, and answers each path with that source's spots as a JSON array of the fields the program
# reads. --fail SRC (repeatable) makes that source answer 503, as a service that is down.
# Use: python3 server.py [--port N] [--data spots.json] [--fail DXHeat]
#      prints "listening on <port>"; point the program at it with CWDECODER_SPOTS_URL=http://127.0.0.1:<port>
import argparse, json, os, sys, time
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=0)
ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "spots.json"))
ap.add_argument("--fail", action="append", default=[])
args = ap.parse_args()
START = datetime.now(timezone.utc)
BANDS = {"160": (1800, 2000), "80": (3500, 4000), "60": (5351, 5367), "40": (7000, 7300), "30": (10100, 10150),
         "20": (14000, 14350), "17": (18068, 18168), "15": (21000, 21450), "12": (24890, 24990),
         "10": (28000, 29700), "6": (50000, 54000)}


def spots(source):
    with open(args.data, encoding="utf-8") as f:
        data = json.load(f)
    out = []
    for s in data.get("spots", []):
        if s.get("source") == source:
            out.append(dict(s, t=START - timedelta(minutes=float(s.get("min", 0)))))
    return sorted(out, key=lambda s: s["t"], reverse=True)


def iso(t):
    return t.strftime("%Y-%m-%dT%H:%M:%S")


def pota(q, parts):
    return [{"activator": s["call"], "frequency": "%.1f" % s["khz"], "mode": s["mode"], "reference": s.get("info", ""),
             "spotTime": iso(s["t"])} for s in spots("POTA")]


def sota(q, parts):
    # /api/spots/-<hours>/all/all: the spots of the last <hours> hours
    hours = abs(float(parts[2]))
    since = datetime.now(timezone.utc) - timedelta(hours=hours)
    return [{"activatorCallsign": s["call"], "frequency": "%.4f" % (s["khz"] / 1000), "mode": s["mode"],
             "summitCode": s.get("info", ""), "timeStamp": iso(s["t"])} for s in spots("SOTA") if s["t"] >= since]


def dxsummit(q, parts):
    limit = int(q.get("limit", ["500"])[-1])
    return [{"dx_call": s["call"], "frequency": s["khz"], "time": iso(s["t"]),
             "info": s.get("info", "")} for s in spots("DXSummit")][:limit]


def dxheat(q, parts):
    count = int(q.get("a", ["100"])[-1])
    bands = [BANDS[b] for b in q.get("b", []) if b in BANDS]
    mode = q.get("m", [""])[-1].upper()
    sel = [s for s in spots("DXHeat") if (not bands or any(lo <= s["khz"] <= hi for lo, hi in bands))
           and (not mode or s["mode"].upper() == mode)]
    return [{"DXCall": s["call"], "Frequency": s["khz"], "Date": s["t"].strftime("%d/%m/%y"),
             "Time": s["t"].strftime("%H:%M"), "Comment": s.get("info", "")} for s in sel][:count]


ROUTES = [("POTA", lambda p: p == ["spot", "activator"], pota),
          ("SOTA", lambda p: len(p) == 5 and p[:2] == ["api", "spots"] and p[3:] == ["all", "all"], sota),
          ("DXSummit", lambda p: p == ["api", "v1", "spots"], dxsummit),
          ("DXHeat", lambda p: p == ["source", "spots"], dxheat)]


class H(BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        sys.stderr.write("spots stub: " + (fmt % a) + "\n")

    def send(self, code, body, ctype="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        u = urlparse(self.path)
        parts = [p for p in u.path.split("/") if p]
        for name, match, make in ROUTES:
            if match(parts):
                if name in args.fail:
                    return self.send(503, b"Service Unavailable", "text/plain")
                try:
                    body = make(parse_qs(u.query), parts)
                except ValueError as e:
                    return self.send(400, str(e).encode(), "text/plain")
                return self.send(200, json.dumps(body).encode())
        self.send(404, b"Not Found", "text/plain")


srv = ThreadingHTTPServer(("127.0.0.1", args.port), H)
print("listening on %d" % srv.server_address[1], flush=True)
try:
    srv.serve_forever()
except KeyboardInterrupt:
    pass
