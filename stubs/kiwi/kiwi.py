#!/usr/bin/env python3
"""
Stands in for public KiwiSDR receivers and for the list of receivers the program downloads, as
Core/Kiwi/KiwiRecorder.cs and KiwiList.cs call them.

Each receiver listens on its own port of 127.0.0.1 and takes the WebSocket /kiwi/<ts>/SND (or
/<ts>/SND): it reads "SET auth t=kiwi p=<password>" and answers MSG badp=0 (badp=2 for a wrong
password, too_busy=N when all its users_max slots are taken), announces audio_rate and sample_rate,
notes the tuning the client sends (SET mod=... freq=<kHz>) and, once the client answers
"SET AR OK", streams SND frames (3-byte tag, flags, 4-byte sequence, 2-byte S-meter, audio) at
real-time pace: IMA ADPCM (flag 0x10, two 4-bit codes a byte, low nibble first, state announced by
MSG audio_adpcm_state) until the client sends "SET compression=0", then 16-bit big-endian samples.
What every receiver hears is the recording it is given (a mono or stereo 16-bit WAV, resampled to
12 kHz), played in a loop on one clock shared by all receivers and clients.

Every port also answers GET /kiwisdr_com.js: the receivers' list as a JavaScript array in the list's
fields (name, url, gps, bands, users, users_max, snr, status, offline, antenna), made from the
receivers' own state (users = open connections). The receivers sit in a ring around --near
(lat,lon), one every 360/N degrees, the i-th (from 0) at --km + 100*i km.

    python3 kiwi.py REC.wav [--receivers N] [--near LAT,LON] [--km KM] [--users-max N]
                    [--password P] [--adpcm]
    prints "receiver <name> port <P>" for each, then "list http://127.0.0.1:<P>/kiwisdr_com.js";
    point the program at it with CWDECODER_KIWILIST_URL=<that address>.
--adpcm keeps ADPCM frames even after "SET compression=0".
"""
import argparse
import base64
import hashlib
import json
import math
import struct
import sys
import threading
import time
import wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RATE = 12000
FRAME = 512                      # samples per SND frame
GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"

STEP = [7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80,
        88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598,
        658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327,
        3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289,
        16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767]
INDEX_ADJ = [-1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8]

ARGS = None
AIR = []                         # what the receivers hear: 16-bit samples at RATE
T0 = time.monotonic()
RECEIVERS = []
LOCK = threading.Lock()


def say(msg):
    print(msg, flush=True)


def load_wav(path):
    with wave.open(path, "rb") as w:
        ch, width, rate, n = w.getnchannels(), w.getsampwidth(), w.getframerate(), w.getnframes()
        if width != 2:
            sys.exit("16-bit WAV only")
        raw = struct.unpack("<%dh" % (n * ch), w.readframes(n))
    mono = [sum(raw[i:i + ch]) // ch for i in range(0, len(raw), ch)]
    if rate == RATE or not mono:
        return mono
    out, step = [], rate / RATE
    for k in range(int(len(mono) / step)):
        x = k * step
        i = int(x)
        a, b = mono[i], mono[min(i + 1, len(mono) - 1)]
        out.append(int(a + (b - a) * (x - i)))
    return out


def air(pos, n):
    """n samples of what is heard from sample pos of the shared clock on."""
    L = len(AIR)
    return [AIR[(pos + i) % L] for i in range(n)] if L else [0] * n


class Adpcm:
    """IMA ADPCM encoder whose state the decoder mirrors."""

    def __init__(self):
        self.index, self.prev = 0, 0

    def code(self, s):
        step = STEP[self.index]
        d = s - self.prev
        c = 8 if d < 0 else 0
        d = abs(d)
        if d >= step:
            c |= 4; d -= step
        if d >= step >> 1:
            c |= 2; d -= step >> 1
        if d >= step >> 2:
            c |= 1
        diff = step >> 3
        if c & 1: diff += step >> 2
        if c & 2: diff += step >> 1
        if c & 4: diff += step
        if c & 8: diff = -diff
        self.prev = max(-32768, min(32767, self.prev + diff))
        self.index = max(0, min(len(STEP) - 1, self.index + INDEX_ADJ[c]))
        return c

    def encode(self, samples):
        out = bytearray()
        for i in range(0, len(samples) - 1, 2):
            out.append(self.code(samples[i]) | self.code(samples[i + 1]) << 4)
        return bytes(out)


class Receiver:
    def __init__(self, name, lat, lon):
        self.name, self.lat, self.lon = name, lat, lon
        self.port = 0
        self.users = 0

    def entry(self):
        return {"name": self.name, "url": f"http://127.0.0.1:{self.port}", "gps": f"({self.lat:.4f}, {self.lon:.4f})",
                "bands": "0-30000000", "users": str(self.users), "users_max": str(ARGS.users_max),
                "snr": "20,30", "status": "active", "offline": "no", "antenna": "stand-in dipole"}


def ring(n, lat, lon, km):
    """n points around (lat, lon): the i-th at km + 100*i km, bearing 360*i/n degrees."""
    out, R = [], 6371.0
    for i in range(n):
        d, b = (km + 100 * i) / R, math.radians(360.0 * i / n)
        la1, lo1 = math.radians(lat), math.radians(lon)
        la2 = math.asin(math.sin(la1) * math.cos(d) + math.cos(la1) * math.sin(d) * math.cos(b))
        lo2 = lo1 + math.atan2(math.sin(b) * math.sin(d) * math.cos(la1), math.cos(d) - math.sin(la1) * math.sin(la2))
        out.append((math.degrees(la2), (math.degrees(lo2) + 540) % 360 - 180))
    return out


class Socket:
    """The server end of one WebSocket: unmasked frames out, masked frames in."""

    def __init__(self, rfile, wfile):
        self.rfile, self.wfile = rfile, wfile
        self.wlock = threading.Lock()
        self.closed = False

    def send(self, data, op=2):
        n = len(data)
        head = bytes([0x80 | op]) + (bytes([n]) if n < 126 else bytes([126]) + struct.pack(">H", n) if n < 65536
                                     else bytes([127]) + struct.pack(">Q", n))
        with self.wlock:
            if self.closed:
                return
            try:
                self.wfile.write(head + data)
                self.wfile.flush()
            except OSError:
                self.closed = True

    def msg(self, text):
        self.send(b"MSG " + text.encode())

    def recv(self):
        """Next text/binary message, or None at close."""
        data = b""
        while True:
            h = self.rfile.read(2)
            if len(h) < 2:
                return None
            fin, op, n = h[0] & 0x80, h[0] & 0x0F, h[1] & 0x7F
            if n == 126:
                n = struct.unpack(">H", self.rfile.read(2))[0]
            elif n == 127:
                n = struct.unpack(">Q", self.rfile.read(8))[0]
            mask = self.rfile.read(4) if h[1] & 0x80 else b"\0\0\0\0"
            body = bytes(b ^ mask[i % 4] for i, b in enumerate(self.rfile.read(n)))
            if op == 8:
                self.send(body[:2], 8)
                return None
            if op == 9:
                self.send(body, 10)
                continue
            if op == 10:
                continue
            data += body
            if fin:
                return data


class Client:
    def __init__(self, rx, ws, peer):
        self.rx, self.ws, self.peer = rx, ws, peer
        self.adpcm_on, self.streaming, self.freq, self.mode = True, False, None, None

    def run(self):
        ws, rx = self.ws, self.rx
        first = ws.recv()
        if first is None:
            return
        auth = dict(kv.split("=", 1) for kv in first.decode(errors="replace").split()[1:] if "=" in kv)
        if not first.startswith(b"SET auth"):
            return
        if ARGS.password is not None and auth.get("p", "") != ARGS.password:
            ws.msg("badp=2")
            say(f"{rx.name}: {self.peer} wrong password")
            return
        with LOCK:
            full = rx.users >= ARGS.users_max
            if not full:
                rx.users += 1
        if full:
            ws.msg(f"too_busy={ARGS.users_max}")
            say(f"{rx.name}: {self.peer} too busy")
            return
        say(f"{rx.name}: {self.peer} connected ({rx.users}/{ARGS.users_max})")
        try:
            ws.msg("badp=0")
            ws.msg(f"audio_rate={RATE}")
            ws.msg(f"sample_rate={RATE:.3f}")
            sender = threading.Thread(target=self.stream, daemon=True)
            while True:
                m = ws.recv()
                if m is None:
                    break
                text = m.decode(errors="replace")
                kv = dict(x.split("=", 1) for x in text.split()[1:] if "=" in x)
                if text.startswith("SET AR OK") and not sender.is_alive():
                    self.streaming = True
                    sender.start()
                if "compression" in kv:
                    self.adpcm_on = ARGS.adpcm or kv["compression"] != "0"
                if "mod" in kv and "freq" in kv:
                    self.mode, self.freq = kv["mod"], kv["freq"]
                    say(f"{rx.name}: {self.peer} tuned {self.mode} {self.freq} kHz")
        finally:
            self.streaming = False
            ws.closed = True
            with LOCK:
                rx.users -= 1
            say(f"{rx.name}: {self.peer} disconnected ({rx.users}/{ARGS.users_max})")

    def stream(self):
        """SND frames at real-time pace from the shared clock's present position."""
        enc, seq, announced = Adpcm(), 0, False
        pos = int((time.monotonic() - T0) * RATE)
        start = time.monotonic()
        while self.streaming and not self.ws.closed:
            s = air(pos, FRAME)
            if self.adpcm_on:
                if not announced:
                    enc = Adpcm()
                    self.ws.msg(f"audio_adpcm_state={enc.index},{enc.prev}")
                    announced = True
                flags, body = 0x10, enc.encode(s)
            else:
                announced = False
                flags, body = 0x00, struct.pack(">%dh" % len(s), *s)
            peak = max(1, max(abs(v) for v in s))
            smeter = int((20 * math.log10(peak / 32768) - 60) * 10) & 0xFFFF
            self.ws.send(b"SND" + bytes([flags]) + struct.pack("<I", seq) + struct.pack(">H", smeter) + body)
            seq += 1
            pos += FRAME
            wait = start + seq * FRAME / RATE - time.monotonic()
            if wait > 0:
                time.sleep(wait)


def handler(rx):
    class H(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"
        server_version = "kiwi-stub/1"

        def log_message(self, fmt, *a):
            pass

        def do_GET(self):
            path = self.path.split("?")[0]
            if path.endswith("/kiwisdr_com.js"):
                with LOCK:
                    body = "var kiwisdr_com =\n[\n" + "".join(json.dumps(r.entry()) + ",\n" for r in RECEIVERS) + "]\n;\n"
                data = body.encode()
                self.send_response(200)
                self.send_header("Content-Type", "application/javascript")
                self.send_header("Content-Length", str(len(data)))
                self.end_headers()
                self.wfile.write(data)
                return
            parts = [p for p in path.split("/") if p]
            if self.headers.get("Upgrade", "").lower() != "websocket" or not parts or parts[-1] != "SND":
                self.send_error(404)
                return
            key = self.headers.get("Sec-WebSocket-Key", "")
            accept = base64.b64encode(hashlib.sha1((key + GUID).encode()).digest()).decode()
            self.send_response(101, "Switching Protocols")
            self.send_header("Upgrade", "websocket")
            self.send_header("Connection", "Upgrade")
            self.send_header("Sec-WebSocket-Accept", accept)
            self.end_headers()
            self.wfile.flush()
            Client(rx, Socket(self.rfile, self.wfile), f"{self.client_address[0]}:{self.client_address[1]}").run()
            self.close_connection = True

    return H


def main():
    global ARGS, AIR
    ap = argparse.ArgumentParser()
    ap.add_argument("wav")
    ap.add_argument("--receivers", type=int, default=2)
    ap.add_argument("--near", default="50.0,20.0", help="lat,lon the receivers ring")
    ap.add_argument("--km", type=float, default=500)
    ap.add_argument("--users-max", type=int, default=4)
    ap.add_argument("--password")
    ap.add_argument("--adpcm", action="store_true")
    ARGS = ap.parse_args()
    AIR = load_wav(ARGS.wav)
    lat, lon = (float(x) for x in ARGS.near.split(","))
    servers = []
    for i, (la, lo) in enumerate(ring(ARGS.receivers, lat, lon, ARGS.km)):
        rx = Receiver(f"Stand-in Kiwi {i + 1}", la, lo)
        srv = ThreadingHTTPServer(("127.0.0.1", 0), handler(rx))
        srv.daemon_threads = True
        rx.port = srv.server_port
        RECEIVERS.append(rx)
        servers.append(srv)
        say(f"receiver {rx.name} port {rx.port}")
    say(f"list http://127.0.0.1:{RECEIVERS[0].port}/kiwisdr_com.js")
    for srv in servers[1:]:
        threading.Thread(target=srv.serve_forever, daemon=True).start()
    try:
        servers[0].serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
