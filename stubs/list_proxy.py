#!/usr/bin/env python3
"""Stand-in for the hosts list servers AdBlockHostUpdater downloads from
(adaway.org, winhelp2002.mvps.org, someonewhocares.org, www.malwaredomainlist.com,
pgl.yoyo.org, hosts-file.net), which can't be reached here.

An HTTP proxy on 127.0.0.1: GET http://HOST/PATH?QUERY is answered with the bytes
of FOLDER/HOST/PATH (the query left out), or 404 where there is no such file.
It holds no list of its own. Start the program with http_proxy=http://127.0.0.1:PORT.

Usage: python3 list_proxy.py FOLDER PORT
"""
import http.server
import os
import sys
import urllib.parse


class ListHandler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = os.path.join(self.server.folder, url.hostname or "", url.path.lstrip("/"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), ListHandler)
    server.folder = sys.argv[1]
    server.serve_forever()
