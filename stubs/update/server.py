# Stand-in for the download site's version file that the program's update check reads
# (UpdateCheck.LatestAsync: GET <[UPD] Url in settings.ini> -> JSON {"version": "..."}).
# It publishes the last release listed in a plain text file (one version a line, "#" starts a
# comment), read again on every request, so adding a line "publishes" a new release.
# Use: python3 server.py releases.txt [port]     (port 0 or none: a free one; the port is printed)
# Then in settings.ini: [UPD] Url=http://127.0.0.1:<port>/download/adds/CwDecoder/wersja.json
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PATH = "/download/adds/CwDecoder/wersja.json"
releases = sys.argv[1]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != PATH:
            self.send_error(404)
            return
        with open(releases, encoding="utf-8") as f:
            vs = [v for v in (l.split("#")[0].strip() for l in f) if v]
        if not vs:
            self.send_error(404, "no release published")
            return
        body = json.dumps({"version": vs[-1]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("update stub: " + fmt % args + "\n")


srv = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(srv.server_address[1], flush=True)
srv.serve_forever()
