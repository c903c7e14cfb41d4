#!/usr/bin/env python3
"""Stand-in for the loader's update server (Logic.downloadUrl): serves stubs/launcher/ under /launcher/
on 127.0.0.1, answers generated.json with the config computed from those files, and the loader's own
download from the build output. Usage: python3 stubs/update-server.py [port] [version]"""
import http.server, json, os, sys, zlib

STUBS = os.path.dirname(os.path.realpath(__file__))
ROOT = os.path.join(STUBS, "launcher")
LOADER = os.path.join(STUBS, "..", "src", "ValraVan", "bin", "Debug", "net48", "ValraVan.exe")
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 4321
VERSION = sys.argv[2] if len(sys.argv) > 2 else "16"


def crc(path):
    with open(path, "rb") as f:
        return "%x" % zlib.crc32(f.read())


def config():
    java = {}
    for folder, _, files in os.walk(os.path.join(ROOT, "jre")):
        for name in files:
            path = os.path.join(folder, name)
            java[os.path.relpath(path, ROOT).replace(os.sep, "/")] = crc(path)
    return {"version": VERSION, "loaderName": "ValraVan.exe",
            "launcher": "launcher.jar@" + crc(os.path.join(ROOT, "launcher.jar")),
            "java64": java, "java32": java}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path[len("/launcher/"):] if self.path.startswith("/launcher/") else None
        path = os.path.realpath(os.path.join(ROOT, name or ""))
        if name == "generated.json":
            body = json.dumps(config()).encode()
        elif name == "ValraVan.exe":
            body = open(LOADER, "rb").read()
        elif name and path.startswith(ROOT + os.sep) and os.path.isfile(path):
            body = open(path, "rb").read()
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
