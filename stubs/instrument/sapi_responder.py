#!/usr/bin/python3
# SAPI responder of the instrument stand-in (stubs/instrument): answers the [EOJO]-framed JSON of
# 001_SapiLib on the hosts and ports named by Sapi.ini [Instrument] and, for a dual-box instrument,
# [Remote] (the peer node, which shares the stand-in's files and reports TxRx "R"). Its Status is built from the
# stand-in's files as they were when it started (systemctl restart sapi re-reads them): instrument
# type and ID from InstConfig.ini, SAPI version from the Sapi binary's SAPI_VERSION= mark, firmware
# version from the boot partition's image.ub FW_VERSION= mark, licence expiry as written in Sapi.lic
# (never made or validated here; nothing found -> 0001-01-01); the peer node's from its own Sapi.lic
# (rx-shell).
import base64, datetime, json, os, re, socketserver, sys, threading

SAPI = "/media/tem/teminstrument/Sapi"
RX_SAPI = "/run/standin/rx/media/tem/teminstrument/Sapi"
PROTOCOLS = "/media/tem/teminstrument/Protocols"
PROJECTS = "/media/tem/temdata/projects"
READY = "/run/standin/state/sapi.ready"

def read(path):
    try:
        with open(path, "rb") as f:
            return f.read().decode("utf-8", "replace")
    except OSError:
        return ""

def ini(text, section, key):
    current = None
    for line in text.splitlines():
        line = line.strip()
        if line.startswith("[") and line.endswith("]"):
            current = line[1:-1].strip().lower()
        elif "=" in line and not line.startswith((";", "#")) and (section is None or current == section.lower()):
            k, v = line.split("=", 1)
            if k.strip().lower() == key.lower():
                return v.strip().strip('"')
    return ""

def mark(path, name):
    m = re.search(name + r"=([0-9A-Za-z._+-]+)", read(path))
    return m.group(1) if m else "unknown"

def licence_expiry(text):
    text = text.strip()
    parts = text.split(".")
    if len(parts) == 3:  # a JWT: its payload's exp (epoch seconds) or an expiry date claim
        try:
            claims = json.loads(base64.urlsafe_b64decode(parts[1] + "=" * (-len(parts[1]) % 4)))
            if isinstance(claims.get("exp"), (int, float)):
                return datetime.datetime.fromtimestamp(claims["exp"], datetime.timezone.utc).strftime("%Y-%m-%dT00:00:00")
            text = json.dumps(claims)
        except ValueError:
            pass
    m = re.search(r'(?i)expir\w*"?\s*[=:]\s*"?(\d{4}-\d{2}-\d{2})', text)
    return m.group(1) + "T00:00:00" if m else "0001-01-01T00:00:00"

def listing(folder, test):
    try:
        return sorted(n for n in os.listdir(folder) if test(os.path.join(folder, n)))
    except OSError:
        return []

inst = read(SAPI + "/InstConfig.ini")
TYPE = ini(inst, None, "InstrumentType") or "unknown"
STATIC = {
    "InstrumentType": TYPE, "DisplayType": TYPE, "BoxID": 1,
    "TxRx": (ini(inst, None, "TransceiverMode") or "Tx")[0].upper(),
    "SAPIVersion": mark(SAPI + "/Sapi", "SAPI_VERSION"),
    "FirmwareVersion": mark("/run/media/mmcblk0p1/image.ub", "FW_VERSION"),
    "LicenseExpiration": licence_expiry(read(SAPI + "/Sapi.lic")),
}
RX_LICENCE = licence_expiry(read(RX_SAPI + "/Sapi.lic"))
state = {"ProjectName": "", "LoadedScript": ""}

def projects():
    return listing(PROJECTS, os.path.isdir)

def status(node):
    names = projects()
    latest = max(names, key=lambda n: os.path.getmtime(os.path.join(PROJECTS, n)), default="")
    s = dict(STATIC, TxRx=node or STATIC["TxRx"], LicenseExpiration=RX_LICENCE if node else STATIC["LicenseExpiration"], ProjectName=state["ProjectName"] or latest, LoadedScript=state["LoadedScript"],
             RxBatteryVolt=12.4, RxBatteryCharge=87.0, TxBatteryCharge=91.0, InversionAllowed=False,
             GPSLockStart=True, GPSLockStop=True, GPSNumSat=12, GPSQuality=4, GPSModeStart=1, GPSModeStop=1,
             GPSLatitudeStart=56.15, GPSLongitudeStart=10.2, GPSLatitudeStop=56.15, GPSLongitudeStop=10.2,
             GPSTimeStart=datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S"))
    s["GPSTimeStop"] = s["GPSTimeStart"]
    return {"Status": s}

def error(message, code=1):
    return {"Error": {"Message": message, "Code": code, "SubCode": 0}}

def answer(kind, body, node):
    if kind == "StatusRequest":
        return status(node)
    if kind == "ProjectRequest":
        return {"ProjectsList": {"Projectnames": projects(), "LatestProject": status(node)["Status"]["ProjectName"]}}
    if kind == "ScriptFileRequest":
        return {"ScriptFileList": {"Filenames": listing(PROTOCOLS, lambda p: p.lower().endswith(".sts"))}}
    if kind in ("ScriptFile", "ScriptFileName") and "Name" in (body or {}):
        name = body["Name"]
        if name not in listing(PROTOCOLS, os.path.isfile):
            return error("No protocol named '%s' on the instrument" % name, 2)
        state["LoadedScript"] = name
        return {"ScriptAck": {}}
    if kind == "SelectProject":
        name = (body or {}).get("ProjectName", "")
        if not name or "/" in name or name.startswith("."):
            return error("Invalid project name '%s'" % name, 3)
        os.makedirs(os.path.join(PROJECTS, name), exist_ok=True)
        state["ProjectName"] = name
        return {"SelectProjectAck": {}}
    return error("%s is not supported by the instrument stand-in" % kind)

class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        buffer = b""
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            buffer += data
            while b"[EOJO]" in buffer:
                raw, buffer = buffer.split(b"[EOJO]", 1)
                try:
                    message = json.loads(raw.decode("utf-8"))
                    kind, body = next(iter(message.items()))
                    reply = answer(kind, body, self.server.node)
                except (ValueError, StopIteration, AttributeError):
                    reply = error("Malformed JSON object")
                self.request.sendall(json.dumps(reply).encode("utf-8") + b"[EOJO]")

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

ini_text = read(SAPI + "/Sapi.ini")
servers = []
for section, node in (("Instrument", None), ("Remote", "R")):
    host, port = ini(ini_text, section, "IP"), ini(ini_text, section, "Port") or "5000"
    if not host:
        continue
    if not host.startswith("127."):
        sys.exit("sapi_responder: Sapi.ini names %s; the stand-in listens only on loopback addresses" % host)
    server = Server((host, int(port)), Handler)
    server.node = node
    servers.append(server)
    print("sapi_responder: %s, SAPI %s, firmware %s, licence until %s; listening on %s:%s as [%s]"
          % (TYPE, STATIC["SAPIVersion"], STATIC["FirmwareVersion"], STATIC["LicenseExpiration"][:10], host, port, section), flush=True)
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
open(READY, "w").close()
servers[0].serve_forever()
