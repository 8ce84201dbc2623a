#!/usr/bin/env python3
"""Stand-in for the maker's release servers downloads.example and updates.example.

Serves the files of a release folder over HTTPS on 127.0.0.1:443, laid out as the setup asks for
them (client/releases/<version>/windows_msi and .../windows_bundle), with Content-Length and 404
for what isn't there. Where <file>.sig lies beside a served file, its base64 goes out in the
header X-OpsLinX-Signature. On its first start it makes a stand-in CA and a certificate for both
names with openssl in stubs/tls/ (git ignores it), has Mono trust that CA and points both names
at this machine through a hosts entry. It needs root for port 443 and /etc/hosts.

Usage: python3 stubs/release-server.py RELEASE_FOLDER
"""
import base64
import functools
import http.server
import os
import ssl
import subprocess
import sys

NAMES = ("downloads.example", "updates.example")
TLS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tls")


def openssl(*args):
    subprocess.run(("openssl",) + args, check=True, capture_output=True)


def certificate():
    ca, ca_key, key, cert, request = (os.path.join(TLS, name) for name in
                                      ("ca.pem", "ca.key", "server.key", "server.pem", "server.csr"))
    if not os.path.exists(cert):
        os.makedirs(TLS, exist_ok=True)
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-keyout", ca_key,
                "-out", ca, "-subj", "/CN=OpsLinX release server stand-in CA " + os.urandom(4).hex())
        openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", request,
                "-subj", "/CN=" + NAMES[0], "-addext", "subjectAltName=" + ",".join("DNS:" + n for n in NAMES))
        openssl("x509", "-req", "-in", request, "-CA", ca, "-CAkey", ca_key, "-CAcreateserial",
                "-days", "825", "-sha256", "-copy_extensions", "copyall", "-out", cert)
    # cert-sync has Mono's user store trust this CA; the store names its files by the subject,
    # so each CA gets a subject of its own.
    subprocess.run(["cert-sync", "--quiet", "--user", ca], check=True, capture_output=True)
    return cert, key


def point_names_here():
    with open("/etc/hosts") as hosts:
        if any(line.split()[1:] == list(NAMES) for line in hosts if not line.startswith("#")):
            return
    with open("/etc/hosts", "a") as hosts:
        hosts.write("127.0.0.1 " + " ".join(NAMES) + "\n")


class Release(http.server.SimpleHTTPRequestHandler):
    def end_headers(self):
        signature = self.translate_path(self.path) + ".sig"
        if os.path.isfile(signature):
            with open(signature, "rb") as source:
                self.send_header("X-OpsLinX-Signature", base64.b64encode(source.read()).decode("ascii"))
        super().end_headers()


def main():
    if len(sys.argv) != 2 or not os.path.isdir(sys.argv[1]):
        sys.exit(__doc__)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate())
    point_names_here()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443),
                                             functools.partial(Release, directory=sys.argv[1]))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving " + sys.argv[1] + " as https://" + " and https://".join(NAMES), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
