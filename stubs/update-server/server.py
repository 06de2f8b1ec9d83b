"""Stand-in for the installer's update servers (see README): a small HTTP server on 127.0.0.1 that
serves the files of the folder it is given, by path, and does no more.

The installer's fixed hosts reach it as an HTTP proxy (http_proxy=http://127.0.0.1:PORT), so a
request names the whole address (GET http://www.updates1.example/download/mivotec.txt); only its
path is served, and the query (?nocache=...) is left out.

Usage: python3 server.py FOLDER PORT
"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


if __name__ == "__main__":
    folder, port = sys.argv[1], int(sys.argv[2])
    handler = functools.partial(Handler, directory=folder)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
