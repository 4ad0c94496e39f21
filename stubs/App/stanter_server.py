"""Stand-in for the product's Stanter server, installed into ROOT/App and started by the setup
actions: python3 stanter_server.py --root ROOT

Every few seconds it reads the gateway whose MAC is site.json's from the plant LAN (the JSON file
named by STANTER_LAN, as the M100 stand-in) and appends its 8 channel values to the history
database. It serves the dashboard pages and state on 127.0.0.1:8770 and the Server Center's local
I/O on 127.0.0.1:8768. The cloud portal is not reached: cloud.connected is always false.
"""
import argparse, json, mimetypes, os, secrets, sqlite3, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DASHBOARD_PORT, CENTER_PORT = 8770, 8768
DATABASE = "history.sqlite3"
HERE = os.path.dirname(os.path.abspath(__file__))
lock = threading.Lock()
state = {"channels": [None] * 8, "updated": None, "error": "Menunggu pembacaan pertama.", "device": None}


def data_dir(root):
    """Data.location, when present, names the data folder; else ROOT/Data."""
    pointer = os.path.join(root, "Data.location")
    if os.path.isfile(pointer):
        with open(pointer, encoding="utf-8-sig") as source:
            return os.path.abspath(source.read().strip())
    return os.path.join(root, "Data")


def read_lan():
    path = os.environ.get("STANTER_LAN")
    if not path:
        return {"interfaces": 0, "devices": []}
    with open(path, encoding="utf-8") as source:
        return json.load(source)


def write_json(path, value):
    """Written beside the target first, so a reader never sees half a file."""
    with open(path + ".tmp", "w", encoding="utf-8") as target:
        json.dump(value, target, indent=2)
    os.replace(path + ".tmp", path)


def find_gateway(lan, mac):
    plain = lambda value: str(value or "").lower().replace("-", "").replace(":", "")
    return next((device for device in lan.get("devices", []) if plain(device.get("mac")) == plain(mac) and device.get("reachable")), None)


def link(device):
    return "%s@%s" % (device.get("mac"), device.get("ip"))


def poll(data, mac):
    database = sqlite3.connect(os.path.join(data, DATABASE))
    database.execute("CREATE TABLE IF NOT EXISTS samples (time REAL NOT NULL, channels TEXT NOT NULL)")
    database.commit()
    while True:
        try:
            device = find_gateway(read_lan(), mac)
            error = "" if device else "USR dengan MAC %s belum ditemukan." % mac
        except (OSError, ValueError):
            device, error = None, "Data LAN tidak dapat dibaca."
        with lock:
            state["device"], state["error"] = device, error
            if device:
                state["channels"] = (list(device.get("channels") or []) + [None] * 8)[:8]
                state["updated"] = time.time()
                database.execute("INSERT INTO samples VALUES (?, ?)", (state["updated"], json.dumps(state["channels"])))
                database.commit()
        time.sleep(2)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self, origin=None):
        """The token header must equal the local-io.token read at start; a POST must also come from its own origin."""
        given = self.headers.get("X-TexSync-Local-IO", "")
        if not self.server.token or not secrets.compare_digest(given.encode(), self.server.token.encode()) or (origin and self.headers.get("Origin") != origin):
            self.answer(403, {"message": "Izin kendali lokal ditolak."})
            return False
        return True

    def do_GET(self):
        url = urlsplit(self.path)
        if self.server.server_port == CENTER_PORT:
            if url.path != "/api/local-io":
                return self.answer(404, {"message": "Tidak ditemukan."})
            if self.authorized():
                device = find_gateway(read_lan(), self.server.site.get("mac"))
                self.answer(200, {"host": device.get("ip") if device else "", "do": list(device.get("do") or [None, None]) if device else [None, None],
                                  "ready": device is not None, "link": link(device) if device else ""})
            return
        with lock:
            device, channels, updated, error = state["device"], list(state["channels"]), state["updated"], state["error"]
        if url.path == "/usr/stanter-monitor" and parse_qs(url.query).get("action") == ["state"]:
            return self.answer(200, {"channels": channels, "updated": {"temperature": updated}, "now": time.time(),
                                     "errors": {"temperature": error}, "cloud": {"connected": False}})
        if url.path == "/usr/stanter-network":
            try:
                with open(os.path.join(self.server.data, "batch-account.json"), encoding="utf-8") as source:
                    host = json.load(source).get("host")
            except (OSError, ValueError):
                host = ""
            network = {"lan_status": "LAN siap" if host else "LAN belum diatur",
                       "gateway_discovery": "M100 ditemukan di %s." % device["ip"] if device else error}
            if host:
                network["lan"] = "https://%s/usr/stanter.html" % host
            if device:
                network["usr"] = "http://%s/" % device["ip"]
            return self.answer(200, network)
        pages = os.path.join(HERE, "texsync-ui")
        path = os.path.normpath(os.path.join(pages, url.path.lstrip("/")))
        if not path.startswith(pages + os.sep) or not os.path.isfile(path):
            return self.answer(404, {"message": "Tidak ditemukan."})
        with open(path, "rb") as source:
            self.answer(200, source.read(), mimetypes.guess_type(path)[0] or "application/octet-stream")

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        port = self.server.server_port
        if port == DASHBOARD_PORT and url.path == "/usr/stanter-local-relay" and parse_qs(url.query).get("action") == ["grant"]:
            if self.authorized("http://127.0.0.1:%d" % DASHBOARD_PORT):
                self.answer(200, {"code": secrets.token_hex(8)})
            return
        if port != CENTER_PORT or url.path != "/api/local-io":
            return self.answer(404, {"message": "Tidak ditemukan."})
        if not self.authorized("http://127.0.0.1:%d" % CENTER_PORT):
            return
        try:
            command = json.loads(body)
            output, value = command["output"], command["value"]
            if output not in (0, 1) or not isinstance(value, bool):
                raise ValueError
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {"message": "Perintah DO tidak valid."})
        with lock:
            lan = read_lan()
            device = find_gateway(lan, self.server.site.get("mac"))
            # The command applies only to the state and link it was read with.
            if device is None or command.get("link") != link(device) or command.get("confirmValue") != device["do"][output]:
                return self.answer(409, {"message": "Status DO berubah atau M100 terputus. Baca ulang sebelum mengirim perintah."})
            device["do"][output] = value
            write_json(os.environ["STANTER_LAN"], lan)
        self.answer(200, {"message": "DO%d sekarang %s." % (output + 1, "ON" if value else "OFF")})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    data = data_dir(parser.parse_args().root)
    with open(os.path.join(data, "site.json"), encoding="utf-8-sig") as source:
        site = json.load(source)
    try:
        with open(os.path.join(data, "local-io.token"), encoding="ascii") as source:
            token = source.read().strip()
    except OSError:
        token = ""
    servers = []
    for port in (DASHBOARD_PORT, CENTER_PORT):
        server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
        server.data, server.site, server.token = data, site, token
        servers.append(server)
    threading.Thread(target=poll, args=(data, site.get("mac")), daemon=True).start()
    threading.Thread(target=servers[1].serve_forever, daemon=True).start()
    print("Server Stanter aktif di 127.0.0.1:%d dan 127.0.0.1:%d" % (DASHBOARD_PORT, CENTER_PORT), flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    sys.exit(main())
