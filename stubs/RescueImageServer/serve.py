#!/usr/bin/env python3
"""Stand-in for the rescue-image download server (the real one can't be had here).

Serves, on 127.0.0.1 only:
  /rescue.json   the manifest: {"version", "url", "sha256", "bytes"}; "url" is relative, so it
                 resolves against whatever address the manifest was fetched from
  /<image name>  the image file itself

    python3 stubs/RescueImageServer/serve.py [--port 8765] [--image FILE]

Without --image it serves 1 MiB of made-up bytes as velsania-rescue-stub.iso (not bootable).
Port 0 takes a free port. The first line printed is the setting that points velsania at it:
    VELSANIA_RESCUE_URL=http://127.0.0.1:<port>/rescue.json
"""
import argparse, hashlib, http.server, json, os, sys

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--image")
args = parser.parse_args()

if args.image:
    name = os.path.basename(args.image)
    with open(args.image, "rb") as f:
        image = f.read()
else:
    name = "velsania-rescue-stub.iso"
    image = bytes(i * 7 % 251 for i in range(1 << 20))

manifest = json.dumps({
    "version": "stub",
    "url": name,
    "sha256": hashlib.sha256(image).hexdigest(),
    "bytes": len(image),
}).encode()
routes = {"/rescue.json": (manifest, "application/json"), "/" + name: (image, "application/octet-stream")}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body, kind = routes.get(self.path.split("?")[0], (None, None))
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *_):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"VELSANIA_RESCUE_URL=http://127.0.0.1:{server.server_address[1]}/rescue.json", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    sys.exit(0)
