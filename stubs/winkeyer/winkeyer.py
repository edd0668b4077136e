#!/usr/bin/env python3
"""Stands in for a WinKeyer (a serial Morse keyer) on one end of a pseudo-terminal pair.

Written from the program's callers (002_CwDecoderCore/src/Tx/WinKeyerPort.cs, WinKeyerKeyer.cs):
it answers the byte commands they send and keys the text in real time as a keyer does.

  0x00 0x02  host open: answers the version byte    0x00 0x03  host close
  0x02 n     speed n WPM                             0x0A       clear the buffer (stops keying)
  0x0B n     key down (n=1) / up (n=0) at once       0x0E n     mode register (bit 0x04 = echo)
  0x13       no-op                                   0x1C n     buffered speed n (for the next chars)
  0x1E       cancel the buffered speed               0x20-0x7F  text into the buffer

Each buffered character is keyed at 1200/wpm ms a dot (dash 3, gap 1 inside, 3 after the
character, 4 more for a space); with echo on its byte goes back as keying starts. While keying
it sends status 0xC4 (busy), idle 0xC0, and sets 0x01 (XOFF) while the buffer holds over 40 bytes.
Every received byte and keyed character goes to stdout.

Usage: python3 winkeyer.py /path/to/pty [version]   (the program opens the pty's other end)
"""
import os, sys, termios, threading, time, tty

MORSE = {
    'A': '.-', 'B': '-...', 'C': '-.-.', 'D': '-..', 'E': '.', 'F': '..-.', 'G': '--.', 'H': '....',
    'I': '..', 'J': '.---', 'K': '-.-', 'L': '.-..', 'M': '--', 'N': '-.', 'O': '---', 'P': '.--.',
    'Q': '--.-', 'R': '.-.', 'S': '...', 'T': '-', 'U': '..-', 'V': '...-', 'W': '.--', 'X': '-..-',
    'Y': '-.--', 'Z': '--..', '0': '-----', '1': '.----', '2': '..---', '3': '...--', '4': '....-',
    '5': '.....', '6': '-....', '7': '--...', '8': '---..', '9': '----.', '/': '-..-.',
    '?': '..--..', '=': '-...-', '+': '.-.-.', '.': '.-.-.-', ',': '--..--', '-': '-....-',
}
ARGS = {0x02: 1, 0x0B: 1, 0x0E: 1, 0x1C: 1}   # commands with one argument byte


class Keyer:
    def __init__(self, fd, version):
        self.fd, self.version = fd, version
        self.lock = threading.Condition()
        self.buf = []            # (char, speed or None)
        self.wpm, self.next_speed, self.echo, self.open = 20, None, False, False
        self.gen = 0             # bumped by a clear: the char being keyed stops
        self.status = None

    def log(self, s):
        print(f"{time.time():.3f} {s}", flush=True)

    def write(self, b):
        os.write(self.fd, bytes(b))

    def send_status(self, busy):
        st = 0xC0 | (0x04 if busy else 0) | (0x01 if len(self.buf) > 40 else 0)
        if self.open and st != self.status:
            self.status = st
            self.write([st])

    def feed(self, data):
        i = 0
        while i < len(data):
            b = data[i]
            if b == 0x00:
                if i + 1 >= len(data): return data[i:]
                sub = data[i + 1]; i += 2
                if sub == 0x02:
                    self.open = True; self.status = None
                    self.log(f"host open -> version {self.version}")
                    self.write([self.version])
                elif sub == 0x03:
                    self.log("host close"); self.open = False
                continue
            n = ARGS.get(b, 0)
            if i + n >= len(data) and n: return data[i:]
            arg = data[i + 1] if n else None
            i += 1 + n
            with self.lock:
                if b == 0x02: self.wpm = max(5, min(99, arg)); self.log(f"speed {self.wpm} WPM")
                elif b == 0x0A:
                    self.buf.clear(); self.gen += 1; self.log("clear buffer")
                    self.lock.notify_all()
                elif b == 0x0B: self.log(f"key {'down' if arg else 'up'}")
                elif b == 0x0E: self.echo = bool(arg & 0x04); self.log(f"mode 0x{arg:02X} echo={self.echo}")
                elif b == 0x1C: self.next_speed = arg
                elif b == 0x1E: self.next_speed = None
                elif 0x20 <= b < 0x80:
                    self.buf.append((chr(b).upper(), self.next_speed))
                    self.log(f"text {chr(b)!r}")
                    self.send_status(True)
                    self.lock.notify_all()
        return b""

    def run_keying(self):
        while True:
            with self.lock:
                while not self.buf:
                    self.send_status(False)
                    self.lock.wait()
                ch, spd = self.buf.pop(0)
                gen = self.gen
                self.send_status(True)
                if self.echo and self.open: self.write([ord(ch)])
            dot = 1.2 / (spd or self.wpm)
            if ch == ' ':
                units = 4
            else:
                code = MORSE.get(ch, '')
                units = sum(3 if e == '-' else 1 for e in code) + max(0, len(code) - 1) + 3
            self.log(f"keying {ch!r} {units * dot * 1000:.0f} ms")
            end = time.monotonic() + units * dot
            with self.lock:
                while gen == self.gen and time.monotonic() < end:
                    self.lock.wait(end - time.monotonic())


def main():
    path = sys.argv[1]
    version = int(sys.argv[2]) if len(sys.argv) > 2 else 23
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    k = Keyer(fd, version)
    threading.Thread(target=k.run_keying, daemon=True).start()
    k.log(f"WinKeyer stand-in on {path}")
    rest = b""
    while True:
        try:
            d = os.read(fd, 256)
        except OSError:          # the other end closed: wait for it to open again
            time.sleep(0.2); continue
        if not d:
            time.sleep(0.05); continue
        k.log("rx " + d.hex(" "))
        rest = k.feed(rest + d)


if __name__ == "__main__":
    main()
