#!/usr/bin/python3
# SAPI responder of the instrument stand-in (stubs/instrument): answers the StatusRequest of SapiLib's
# [EOJO]-framed JSON on the hosts and ports named by Sapi.ini [Instrument] and, for a dual-box instrument,
# [Remote] (the peer node, which reports TxRx "R"). Its Status is built from each node's files as they were when it
# started (systemctl restart sapi re-reads them): instrument type and box ID from InstConfig.ini, SAPI version
# from the Sapi binary's SAPI_VERSION= mark, firmware version from the boot partition's image.ub FW_VERSION= mark;
# the peer node's versions from its own files (rx-shell). The stand-in verifies no licence: every node reports
# LicenseExpiration "NA", whatever its Sapi.lic holds.
import json, re, socketserver, sys, threading

SAPI = "/media/tem/teminstrument/Sapi"
RX = "/run/standin/rx"  # the peer node's own /media and /run/media (rx-shell)
BOOT = "/run/media/mmcblk0p1/image.ub"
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

inst = read(SAPI + "/InstConfig.ini")
TYPE = ini(inst, None, "InstrumentType") or "unknown"
STATUS = {
    "InstrumentType": TYPE, "BoxID": int(ini(inst, None, "BoxID") or 0),
    "TxRx": (ini(inst, None, "TransceiverMode") or "Tx")[0].upper(),
    "SAPIVersion": mark(SAPI + "/Sapi", "SAPI_VERSION"),
    "FirmwareVersion": mark(BOOT, "FW_VERSION"),
    "LicenseExpiration": "NA",
}
RX_STATUS = dict(STATUS, TxRx="R", SAPIVersion=mark(RX + SAPI + "/Sapi", "SAPI_VERSION"), FirmwareVersion=mark(RX + BOOT, "FW_VERSION"))

def error(message, code=1):
    return {"Error": {"Message": message, "Code": code, "SubCode": 0}}

def answer(kind, status):
    if kind == "StatusRequest":
        return {"Status": status}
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
                    kind, _ = next(iter(message.items()))
                    reply = answer(kind, self.server.status)
                except (ValueError, StopIteration, AttributeError):
                    reply = error("Malformed JSON object")
                self.request.sendall(json.dumps(reply).encode("utf-8") + b"[EOJO]")

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

ini_text = read(SAPI + "/Sapi.ini")
servers = []
for section, status in (("Instrument", STATUS), ("Remote", RX_STATUS)):
    host, port = ini(ini_text, section, "IP"), ini(ini_text, section, "Port") or "5000"
    if not host:
        continue
    if not host.startswith("127."):
        sys.exit("sapi_responder: Sapi.ini names %s; the stand-in listens only on loopback addresses" % host)
    server = Server((host, int(port)), Handler)
    server.status = status
    servers.append(server)
    print("sapi_responder: %s box %s, SAPI %s, firmware %s, no licence; listening on %s:%s as [%s]"
          % (TYPE, status["BoxID"], status["SAPIVersion"], status["FirmwareVersion"], host, port, section), flush=True)
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
open(READY, "w").close()
servers[0].serve_forever()
