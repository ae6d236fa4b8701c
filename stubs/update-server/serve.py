#!/usr/bin/env python3
"""Stand-in for the maker's release server, for tests and tries only; it is not shipped.

Given a DjRUS.exe build, its version and a port, it prints the release manifest (SHA-256 taken
from the file, notes in "ru" and "en") and serves it as /manifest.json and the exe as /DjRUS.exe
on 127.0.0.1 only, until Ctrl+C. Point a DjRUS at it with
DJRUS_UPDATE_FEED=http://127.0.0.1:PORT/manifest.json.

    python3 stubs/update-server/serve.py /tmp/djrus-1.1.0/DjRUS.exe 1.1.0 8765
"""
import hashlib, http.server, json, sys

if len(sys.argv) != 4:
    sys.exit("usage: serve.py DJRUS_EXE VERSION PORT")
exe_path, version, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
with open(exe_path, "rb") as f:
    exe = f.read()
manifest = json.dumps({
    "version": version,
    "url": "http://127.0.0.1:%d/DjRUS.exe" % port,
    "sha256": hashlib.sha256(exe).hexdigest(),
    "changes": {
        "ru": ["Тестовый выпуск DjRUS %s." % version, "Проверка загрузки и установки обновления."],
        "en": ["Test release of DjRUS %s." % version, "Checks the update download and install."],
    },
}, ensure_ascii=False, indent=2).encode("utf-8")
print(manifest.decode("utf-8"), flush=True)
files = {"/manifest.json": (manifest, "application/json; charset=utf-8"), "/DjRUS.exe": (exe, "application/octet-stream")}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body, kind = files.get(self.path.split("?")[0], (None, None))
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


print("Serving on http://127.0.0.1:%d/manifest.json" % port, flush=True)
try:
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
except KeyboardInterrupt:
    pass
