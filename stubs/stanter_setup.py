"""Stand-in for the installer's setup script, run by Setup.Run from the unpacked payload:

stanter_setup.py ACTION --root ROOT [--profile P] [--version V] [--destination D] [--keep-days N]

It does the real file and process work of each action on this machine and prints the installer's
log; exit 0 on success, 1 with a plain message otherwise. The server it starts is the stand-in in
App/stanter_server.py.
"""
import argparse, hashlib, json, os, secrets, shutil, signal, sqlite3, subprocess, sys, time, urllib.request

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, os.path.join(HERE, "App"))
from stanter_server import DATABASE, data_dir, write_json  # noqa: E402


class Failure(Exception):
    pass


def read_json(path):
    with open(path, encoding="utf-8-sig") as source:
        value = json.load(source)
    if not isinstance(value, dict):
        raise Failure("Profil %s bukan objek JSON." % path)
    return value


def server_pid(root):
    """The pid kept in ROOT/App while that process is alive (a zombie counts as stopped)."""
    try:
        with open(os.path.join(root, "App", "server.pid")) as source:
            pid = int(source.read())
        with open("/proc/%d/stat" % pid) as source:
            return pid if source.read().rsplit(")", 1)[1].split()[0] != "Z" else None
    except (OSError, ValueError):
        return None


def server_state():
    opener = urllib.request.build_opener(urllib.request.ProxyHandler({}))
    try:
        with opener.open("http://127.0.0.1:8770/usr/stanter-monitor?action=state", timeout=2) as response:
            return json.load(response)
    except (OSError, ValueError):
        return None


def start(root):
    if server_pid(root):
        return
    if not os.path.isfile(os.path.join(root, "App", "stanter_server.py")):
        raise Failure("TexSync belum terpasang.")
    logs = os.path.join(data_dir(root), "logs")
    os.makedirs(logs, exist_ok=True)
    # Detached, with its output to a log file: it never holds the installer's pipes open.
    with open(os.path.join(logs, "server.log"), "ab") as log:
        process = subprocess.Popen([sys.executable, os.path.join(root, "App", "stanter_server.py"), "--root", root],
                                   stdin=subprocess.DEVNULL, stdout=log, stderr=subprocess.STDOUT, start_new_session=True)
    with open(os.path.join(root, "App", "server.pid"), "w") as target:
        target.write(str(process.pid))
    for _ in range(80):
        if process.poll() is not None:
            raise Failure("Server berhenti saat dimulai. Lihat %s." % os.path.join(logs, "server.log"))
        if server_state() is not None:
            return
        time.sleep(0.1)
    raise Failure("Server belum merespons di 127.0.0.1:8770.")


def stop(root):
    pid = server_pid(root)
    if pid:
        os.kill(pid, signal.SIGTERM)
        for _ in range(50):
            try:
                os.waitpid(pid, os.WNOHANG)
            except ChildProcessError:
                pass
            if not server_pid(root):
                break
            time.sleep(0.1)
    if os.path.exists(os.path.join(root, "App", "server.pid")):
        os.remove(os.path.join(root, "App", "server.pid"))


def machine_marker():
    """What the server read within a few seconds: all 8 channels, some, or no gateway yet."""
    count = 0
    for _ in range(12):
        state = server_state()
        if state and state["updated"]["temperature"]:
            count = sum(value is not None for value in state["channels"])
            break
        time.sleep(0.5)
    print("TEXSYNC_MACHINE_READY" if count == 8 else "TEXSYNC_MACHINE_PARTIAL" if count else "TEXSYNC_MACHINE_WAITING")


def install(args):
    with open(os.path.join(HERE, "App", "version.txt")) as source:
        version = source.read().strip()
    if args.version and args.version != version:
        raise Failure("Paket ini berisi versi %s, bukan %s." % (version, args.version))
    root, data = args.root, data_dir(args.root)
    site = os.path.join(data, "site.json")
    if not args.profile and not os.path.isfile(site):
        raise Failure("Profil koneksi belum tersedia. Pilih Atur koneksi.")
    profile = read_json(args.profile) if args.profile else None
    app = os.path.join(root, "App")
    stop(root)
    if os.path.isdir(app):
        archive = os.path.join(root, "App-%d" % time.time_ns())
        os.replace(app, archive)
        print("TEXSYNC_PREVIOUS_ARCHIVED", archive)
    shutil.copytree(os.path.join(HERE, "App"), app)
    shutil.copytree(os.path.join(HERE, "texsync-ui"), os.path.join(app, "texsync-ui"))
    os.makedirs(data, exist_ok=True)
    if profile is not None:
        write_json(site, profile)
    else:
        read_json(site)
        print("TEXSYNC_PROFILE_PRESERVED")
    token = os.path.join(data, "local-io.token")
    if not os.path.isfile(token):
        with open(token, "w", encoding="ascii") as target:
            target.write(secrets.token_urlsafe(32))
    start(root)
    print("TexSync %s terpasang di %s." % (version, app))
    machine_marker()


def configure(args):
    site_path = os.path.join(data_dir(args.root), "site.json")
    if not args.profile or not os.path.isfile(site_path):
        raise Failure("Profil koneksi belum tersedia. Pilih Pasang dan Sambungkan.")
    site = read_json(site_path)
    site.update(read_json(args.profile))
    write_json(site_path, site)
    print("Koneksi tersimpan di %s." % site_path)
    if server_pid(args.root):
        stop(args.root)
        start(args.root)
        machine_marker()
    else:
        print("TEXSYNC_SERVER_STOPPED")
    if site.get("cloud_url"):
        state = server_state()
        print("TEXSYNC_CLOUD_READY" if state and state["cloud"]["connected"] else "TEXSYNC_CLOUD_WAITING")


def check_server(args):
    state = server_state()
    if state is None:
        raise Failure("Server tidak merespons di 127.0.0.1:8770.")
    print("Server aktif. PID %s." % server_pid(args.root))
    print("Kanal terbaca: %d/8." % sum(value is not None for value in state["channels"]))
    print(state["errors"]["temperature"] or "Tidak ada galat suhu.")
    print(json.dumps(state))


def open_database(args):
    path = os.path.join(data_dir(args.root), DATABASE)
    if not os.path.isfile(path):
        raise Failure("Database histori belum ada di %s." % path)
    return sqlite3.connect(path)


def check_database(args):
    database = open_database(args)
    result = database.execute("PRAGMA integrity_check").fetchone()[0]
    print("Pemeriksaan integritas: %s" % result)
    print("Sampel suhu tersimpan: %d" % database.execute("SELECT COUNT(*) FROM samples").fetchone()[0])
    if result != "ok":
        raise Failure("Database histori rusak.")


def move_data(args):
    if not args.destination:
        raise Failure("Folder tujuan belum dipilih.")
    target, source = os.path.abspath(args.destination), data_dir(args.root)
    if os.path.exists(target) and (not os.path.isdir(target) or os.listdir(target)):
        raise Failure("Folder tujuan tidak kosong: %s" % target)
    was_running = server_pid(args.root) is not None
    stop(args.root)
    shutil.copytree(source, target, dirs_exist_ok=True)
    with open(os.path.join(args.root, "Data.location"), "w", encoding="utf-8") as pointer:
        pointer.write(target)
    print("Data disalin ke %s. Salinan lama tetap di %s." % (target, source))
    if was_running:
        start(args.root)


def clean(args):
    data, limit = data_dir(args.root), time.time() - args.keep_days * 86400
    temporary = logs = 0
    for folder, _, names in os.walk(data):
        for name in names:
            path = os.path.join(folder, name)
            if name.endswith(".tmp"):
                os.remove(path)
                temporary += 1
            elif os.path.basename(folder) == "logs" and os.path.getmtime(path) < limit:
                os.remove(path)
                logs += 1
    print("File sementara dihapus: %d" % temporary)
    print("Log lama dihapus: %d" % logs)


def storage(args):
    data = data_dir(args.root)
    size = sum(os.path.getsize(os.path.join(folder, name)) for folder, _, names in os.walk(data) for name in names)
    print("Folder data: %s" % data)
    print("Ukuran data: %.1f MB" % (size / 1048576))
    print("Ruang kosong di drive: %.1f GB" % (shutil.disk_usage(data).free / 1073741824))


def clean_history(args):
    database = open_database(args)
    removed = database.execute("DELETE FROM samples WHERE time < ?", (time.time() - args.keep_days * 86400,)).rowcount
    database.commit()
    print("Sampel lebih lama dari %d hari dihapus: %d" % (args.keep_days, removed))


def configure_batch(args):
    settings = json.load(sys.stdin)
    name, password = settings.get("name", "").strip(), settings.get("password", "")
    host, cert, key = settings.get("host", "").strip(), settings.get("cert", ""), settings.get("key", "")
    # The same checks as BatchSetupWindow: LAN needs the address and both PEM files, or none.
    if len(name) < 3 or len(password) < 12 or (host and not (cert and key)) or (not host and (cert or key)):
        raise Failure("Isi nama (min. 3) dan kata sandi operator (min. 12). Untuk LAN, isi IP dan kedua berkas PEM.")
    data = data_dir(args.root)
    if host:
        shutil.copyfile(cert, os.path.join(data, "batch-cert.pem"))
        shutil.copyfile(key, os.path.join(data, "batch-key.pem"))
    salt = secrets.token_bytes(16)
    digest = hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, 200000)
    write_json(os.path.join(data, "batch-account.json"),
               {"name": name, "salt": salt.hex(), "iterations": 200000, "hash": digest.hex(), "host": host})
    print("Akun batch %s tersimpan." % name + (" Tautan LAN: https://%s/usr/stanter.html" % host if host else ""))


def uninstall(args):
    stop(args.root)
    shutil.rmtree(os.path.join(args.root, "App"))
    print("Aplikasi dilepas. Data tetap di %s." % data_dir(args.root))


def start_action(args):
    start(args.root)
    print("Server TexSync aktif.")


def stop_action(args):
    stop(args.root)
    print("Server TexSync dihentikan.")


ACTIONS = {"Install": install, "Configure": configure, "Start": start_action, "Stop": stop_action,
           "CheckServer": check_server, "CheckDatabase": check_database, "MoveData": move_data, "Clean": clean,
           "Storage": storage, "CleanHistory": clean_history, "ConfigureBatch": configure_batch, "Uninstall": uninstall}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("action", choices=sorted(ACTIONS))
    parser.add_argument("--root", required=True)
    parser.add_argument("--profile")
    parser.add_argument("--version")
    parser.add_argument("--destination")
    parser.add_argument("--keep-days", type=int, default=7)
    args = parser.parse_args()
    try:
        ACTIONS[args.action](args)
        return 0
    except (Failure, OSError, ValueError, KeyError, sqlite3.Error) as error:
        print(error, file=sys.stderr)
        return 1


if __name__ == "__main__":
    sys.exit(main())
