#!/usr/bin/env python3
"""Stand-in for the maker's update feed, which can't be had here.

Serves, on 127.0.0.1 only, the feed Deskfloof's update check reads and the installer it names:
  GET /update.json          {"version": ..., "notes": ..., "url": "http://127.0.0.1:PORT/DeskfloofSetup.cmd"}
  GET /DeskfloofSetup.cmd   a tiny installer stand-in that only says it ran
Point the program at it with DESKPET_UPDATE_FEED=http://127.0.0.1:PORT/update.json.
Usage: python3 stubs/update_feed.py [--port 8765] [--version 9.9.9] [--notes TEXT]
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

INSTALLER = b"@echo off\r\necho Deskfloof installer stand-in: nothing is installed.\r\n"

def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--version", default="9.9.9")
    ap.add_argument("--notes", default="")
    args = ap.parse_args()
    feed = json.dumps({"version": args.version, "notes": args.notes,
                       "url": f"http://127.0.0.1:{args.port}/DeskfloofSetup.cmd"}).encode()

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            body, kind = {"/update.json": (feed, "application/json"),
                          "/DeskfloofSetup.cmd": (INSTALLER, "application/octet-stream")}.get(self.path, (None, None))
            if body is None:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    print(f"update feed on http://127.0.0.1:{args.port}/update.json (version {args.version})", flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()

if __name__ == "__main__":
    main()
