"""Stand-in for the installer's update servers (see README): a small HTTP and HTTPS server on
127.0.0.1 that serves the files of the folder it is given, by path, and does no more.

The installer's fixed hosts reach it as an HTTP proxy (http_proxy=http://127.0.0.1:PORT), so a
request names the whole address (GET http://www.updates1.example/download/mivotec.txt); only its
path is served, and the query (?nocache=...) is left out. An https address comes as CONNECT: the
tunnel is answered here with TLS, under the certificate given (made by stubs/run for the fixed
hosts and trusted by Mono there), and the requests inside it are served the same way.

Usage: python3 server.py FOLDER PORT CERTFILE KEYFILE
"""
import functools
import http.server
import ssl
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb", self.rbufsize)
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False


if __name__ == "__main__":
    folder, port, certfile, keyfile = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]
    handler = functools.partial(Handler, directory=folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(certfile, keyfile)
    server.serve_forever()
