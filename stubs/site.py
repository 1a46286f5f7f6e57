#!/usr/bin/env python3
# Stand-in for the maker's site: the address in the "site" setting of gallery.json (AppConfig.Site,
# TileProxy.SiteBase, Updates.Site), and for the place-name server (Nominatim): the address in the "nominatim"
# setting (AppConfig.Nominatim, Geo.Nominatim); neither can be reached here. It serves only what the program calls:
#   GET  /tiles.php             TileProxy.Refresh: web/vendor/tiles-default.json with every "url" pointed at
#                               this server's tile proxy (http://<Host>/tile/<id>/{z}/{x}/{y}.png)
#   GET  /tile/<id>/Z/X/Y.png   the site's tile proxy (TileProxy.ViaProxy / IsProxied)
#   GET  /Z/X/Y.png             a provider's own tile URL form (as tile.openstreetmap.org/{z}/{x}/{y}.png)
#                               both draw a plain 256x256 PNG, coloured from z/x/y, with a grid line
#   POST /stats.php             UsageStats.Send: JSON body, appended to DATA/stats.jsonl
#   POST /log.php               AppLog.Send: gzip'd JSON body, appended to DATA/log.jsonl
#   GET  /download.php?info=1   Updates.Check: {"version": VERSION}
#   GET  /reverse?lat=..&lon=.. Geo.Reverse: {"address":{"country": NAME}} for the country of web/vendor/world.geo.json
#                               whose polygon holds the point, {"error":"Unable to geocode"} for a point in none
# Start: python3 stubs/site.py --port 8790 --version 1.0.31 --data /tmp/site-data   (binds 127.0.0.1)
import argparse
import datetime
import gzip
import json
import os
import re
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

VENDOR = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "web", "vendor")
DEFAULTS = os.path.join(VENDOR, "tiles-default.json")
TILE = re.compile(r"^(?:/tile/([a-z0-9-]+))?/(\d+)/(\d+)/(\d+)\.png$")
ARGS = None


def png(w, h, rows):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    raw = b"".join(b"\x00" + r for r in rows)  # filter type 0 on every row
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


def tile(z, x, y):
    # Fill colour from z/x/y; the top row and left column are darker, so tile edges show as a grid.
    fill = bytes((90 + (x * 37 + z * 11) % 140, 90 + (y * 53 + z * 7) % 140, 150 + (z * 17) % 100))
    line = bytes(c // 2 for c in fill)
    row = line + fill * 255
    return png(256, 256, [line * 256] + [row] * 255)


def inside(lon, lat, ring):
    # Even-odd rule: a ray from the point to the east crosses the ring's edges an odd number of times.
    odd = False
    for (x1, y1), (x2, y2) in zip(ring, ring[1:] + ring[:1]):
        if (y1 > lat) != (y2 > lat) and lon < x1 + (lat - y1) * (x2 - x1) / (y2 - y1):
            odd = not odd
    return odd


def country(lat, lon):
    with open(os.path.join(VENDOR, "world.geo.json"), encoding="utf-8") as f:
        features = json.load(f)["features"]
    for feat in features:
        geom = feat["geometry"]
        polygons = geom["coordinates"] if geom["type"] == "MultiPolygon" else [geom["coordinates"]]
        # Even-odd over every ring, so a hole (an inner ring) leaves its points outside.
        if sum(inside(lon, lat, ring) for poly in polygons for ring in poly) % 2:
            return feat["properties"]["name"]
    return None


def store(name, body):
    os.makedirs(ARGS.data, exist_ok=True)
    rec = {"at": datetime.datetime.now(datetime.timezone.utc).isoformat(), "body": body}
    with open(os.path.join(ARGS.data, name), "a", encoding="utf-8") as f:
        f.write(json.dumps(rec, ensure_ascii=False) + "\n")


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # HttpWebRequest sends "Expect: 100-continue" with POSTs

    def send(self, code, kind, data):
        if isinstance(data, str):
            data = data.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def json(self, code, obj):
        self.send(code, "application/json; charset=utf-8", json.dumps(obj, ensure_ascii=False))

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/tiles.php":
            with open(DEFAULTS, encoding="utf-8") as f:
                root = json.load(f)
            host = self.headers.get("Host") or "%s:%d" % self.server.server_address
            for p in root.get("providers", []):
                p["url"] = "http://%s/tile/%s/{z}/{x}/{y}.png" % (host, p.get("id", ""))
            return self.json(200, root)
        if url.path == "/download.php" and query.get("info") == ["1"]:
            return self.json(200, {"version": ARGS.version})
        if url.path == "/reverse":
            name = country(float(query["lat"][0]), float(query["lon"][0]))
            return self.json(200, {"address": {"country": name}} if name else {"error": "Unable to geocode"})
        m = TILE.match(url.path)
        if m:
            z, x, y = int(m.group(2)), int(m.group(3)), int(m.group(4))
            # Same range TileProxy.Serve accepts: z 0..22, x and y 0..2^z-1.
            if z <= 22 and x < 1 << z and y < 1 << z:
                return self.send(200, "image/png", tile(z, x, y))
        self.send(404, "text/plain; charset=utf-8", "not found")

    def do_POST(self):
        path = urlsplit(self.path).path
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path not in ("/stats.php", "/log.php"):
            return self.send(404, "text/plain; charset=utf-8", "not found")
        try:
            if path == "/log.php":
                data = gzip.decompress(data)
            body = json.loads(data.decode("utf-8"))
        except (OSError, EOFError, ValueError) as e:
            # AppLog drops a report answered with 400; UsageStats keeps its counters for the next try.
            return self.json(400, {"ok": False, "error": str(e)})
        store("stats.jsonl" if path == "/stats.php" else "log.jsonl", body)
        self.json(200, {"ok": True})


def main():
    global ARGS
    ap = argparse.ArgumentParser(description="stand-in for the maker's site and the place-name server")
    ap.add_argument("--port", type=int, default=8790)
    ap.add_argument("--version", required=True, help="version that download.php?info=1 reports")
    ap.add_argument("--data", default="./stub-data", help="folder for the posted stats and logs")
    ARGS = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Site)
    print("site stand-in on http://127.0.0.1:%d (version %s, data %s)" % (ARGS.port, ARGS.version, ARGS.data), file=sys.stderr)
    server.serve_forever()


if __name__ == "__main__":
    main()
