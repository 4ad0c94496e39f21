"""Stand-in for the installer's network scan script. The plant LAN is the JSON file named by the
environment variable STANTER_LAN (devices with mac, ip, reachable); unset means an empty LAN with
no interfaces.

--scan-m100  prints a JSON list of the gateways: mac, ip, reachable
--scan-usr   prints {"interfaces": n, "devices": [...]}
"""
import json, os, sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "App"))
from stanter_server import read_lan  # noqa: E402


def main(argv):
    if len(argv) != 1 or argv[0] not in ("--scan-m100", "--scan-usr"):
        print("usage: stanter_network.py --scan-m100 | --scan-usr", file=sys.stderr)
        return 2
    try:
        lan = read_lan()
    except (OSError, ValueError) as error:
        print("LAN tidak dapat dibaca: %s" % error, file=sys.stderr)
        return 1
    devices = [{key: device.get(key) for key in ("mac", "ip", "reachable")} for device in lan.get("devices", [])]
    print(json.dumps(devices if argv[0] == "--scan-m100" else {"interfaces": lan.get("interfaces", 1), "devices": devices}))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
