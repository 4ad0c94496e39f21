"""Stand-in for the maker's download server (UpdateRelease.Origin), on 127.0.0.1 only.

python3 stubs/update_server.py --package FILE --version X.Y.Z [--port 8771]
serves /usr/downloads/stanter-update.json ({version, bytes, sha256, signature}, signed with this
repo's stand-in key update-signing-key.xml over the text UpdateRelease.Parse rebuilds) and
/usr/downloads/PrireZo-Stanter-Setup.exe (FILE); anything else is 404.
"""
import argparse, base64, hashlib, json, os
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa


def signing_key():
    xml = ElementTree.parse(os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-signing-key.xml")).getroot()
    n, e, p, q, dp, dq, iq, d = (int.from_bytes(base64.b64decode(xml.find(tag).text), "big")
                                 for tag in ("Modulus", "Exponent", "P", "Q", "DP", "DQ", "InverseQ", "D"))
    return rsa.RSAPrivateNumbers(p, q, d, dp, dq, iq, rsa.RSAPublicNumbers(e, n)).private_key()


def index(package, version):
    data = open(package, "rb").read()
    digest = hashlib.sha256(data).hexdigest()
    signed = "prirezo-stanter-windows-x64-v1\n%s\n%d\n%s\n" % (version, len(data), digest)
    signature = signing_key().sign(signed.encode("utf-8"), padding.PKCS1v15(), hashes.SHA256())
    return {"version": version, "bytes": len(data), "sha256": digest, "signature": base64.b64encode(signature).decode()}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--package", required=True)
    parser.add_argument("--version", required=True)
    parser.add_argument("--port", type=int, default=8771)
    args = parser.parse_args()
    files = {"/usr/downloads/stanter-update.json": json.dumps(index(args.package, args.version)).encode(),
             "/usr/downloads/PrireZo-Stanter-Setup.exe": open(args.package, "rb").read()}

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            body = files.get(self.path.split("?")[0])
            self.send_response(200 if body is not None else 404)
            self.send_header("Content-Length", str(len(body or b"")))
            self.end_headers()
            self.wfile.write(body or b"")

    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
