#!/usr/bin/env python3
"""Stand-in for the shop sign-in/provisioning gateway and the download server, reached as an HTTP proxy.

Plain http arrives as an absolute URL in the request line; https arrives as CONNECT host:443 and is answered with
TLS, with a certificate for the three hosts below that openssl makes when the server first starts.
  gateway:  /de/gateway.aspx?lic=|token=|wc= on gateway.example and datacenter.example, answered from shops.tsv
            (six lines: token, FTP host, shop id, target SMS, FTP user, log-backup flag; empty for an unknown shop)
  download: https://download.example/... and https://datacenter.example/dw/..., served from download/;
            ClientSetup/NAME.zip is packed when asked from the folder download/ClientSetup/NAME/
            (per file: int32 name length, name, int32 data length, data; gzip-compressed but for data.zip)
Usage: server.py --port N --state DIR [--refuse-connect]  (the switch refuses CONNECT to gateway.example)
"""
import argparse
import gzip
import http.server
import os
import ssl
import struct
import subprocess
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
DOWNLOAD = os.path.join(HERE, "download")


def shop_key(value):
    return value.replace("-", "").lower()


def gateway_answer(query):
    asked = {name: shop_key(values[0]) for name, values in urllib.parse.parse_qs(query).items()}
    with open(os.path.join(HERE, "shops.tsv")) as table:
        for line in table:
            if line.startswith("#") or not line.strip():
                continue
            lic, token, wc, host, shop, sms, user, log_backup = line.rstrip("\n").split("\t")
            if asked.get("lic") == shop_key(lic) or asked.get("token") == shop_key(token) or asked.get("wc") == shop_key(wc):
                return "\r\n".join([token, host, shop, sms, user, log_backup])
    return ""


def pack(folder):
    data = b""
    for name in sorted(os.listdir(folder)):
        with open(os.path.join(folder, name), "rb") as f:
            content = f.read()
        data += struct.pack("<i", len(name)) + name.encode() + struct.pack("<i", len(content)) + content
    return data if os.path.basename(folder) == "data" else gzip.compress(data)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def do_CONNECT(self):
        if self.server.refuse_connect and self.path.startswith("gateway.example:"):
            self.send_error(502, "CONNECT refused")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.tunnel_host = self.path.split(":")[0]
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        host = self.tunnel_host or url.hostname
        path = urllib.parse.unquote(url.path)
        if path == "/de/gateway.aspx" and host in ("gateway.example", "datacenter.example"):
            return self.answer(gateway_answer(url.query).encode())
        if host == "datacenter.example" and path.startswith("/dw/"):
            path = path[3:]
        elif host != "download.example":
            return self.send_error(404)
        file = os.path.normpath(os.path.join(DOWNLOAD, path.lstrip("/")))
        if not file.startswith(DOWNLOAD + os.sep):
            return self.send_error(404)
        if os.path.isfile(file):
            with open(file, "rb") as f:
                return self.answer(f.read())
        if file.endswith(".zip") and os.path.isdir(file[:-4]):
            return self.answer(pack(file[:-4]))
        self.send_error(404)

    def answer(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--state", required=True)
    parser.add_argument("--refuse-connect", action="store_true")
    args = parser.parse_args()

    os.makedirs(args.state, exist_ok=True)
    cert, key = os.path.join(args.state, "hosts.pem"), os.path.join(args.state, "hosts.key")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        # a new name each time: cert-sync files a certificate by its name and drops one it replaces
                        "-subj", "/CN=stubs " + os.urandom(4).hex(),
                        "-addext", "subjectAltName=DNS:gateway.example,DNS:download.example,DNS:datacenter.example",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.refuse_connect = args.refuse_connect
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    server.serve_forever()


if __name__ == "__main__":
    main()
