#!/usr/bin/env python3
"""Stand-in for a Fingerspot attendance machine, for tests. Listens on 127.0.0.1 only.

It answers the three ways Bravatix Native reads a machine (src/Bravatix.Native/Services/):
  --mode binary   FingerspotBinaryClient: TCP frames 50 50 82 7D + length, then command, checksum,
                  session, reply id, data (connect, free sizes, prepare/read/free buffer, exit).
  --mode soap     FingerspotClient: HTTP POST /iWsService with GetDate, GetAttLog, GetAllUserInfo.
  --mode easylink EasyLinkClient: HTTP POST dev/info, scanlog/all/paging, user/all/paging (form sn, limit).

Data: --data FILE with {"users": [{"pin": "1", "name": "Ani"}],
                        "logs": [{"pin": "1", "datetime": "2025-05-01 08:00:00", "status": 0, "verified": 1}]}
or a small built-in set. --port 0 picks a free port; the port is printed as the first line "PORT <n>".
--comkey N makes the binary mode ask for AUTH (and the SOAP mode check ArgComKey).
It stops by itself after --lifetime seconds (default 120).
"""
import argparse
import json
import re
import socket
import socketserver
import struct
import sys
import threading
import time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

MAGIC = b"\x50\x50\x82\x7d"
CMD_GET_FREE_SIZES, CMD_CONNECT, CMD_EXIT, CMD_AUTH = 50, 1000, 1001, 1102
CMD_PREPARE_DATA, CMD_DATA, CMD_FREE_DATA, CMD_PREPARE_BUFFER, CMD_READ_BUFFER = 1500, 1501, 1502, 1503, 1504
CMD_ACK_OK, CMD_ACK_ERROR, CMD_ACK_UNAUTH = 2000, 2001, 2005
CMD_ATTLOG_RRQ, CMD_USERTEMP_RRQ = 13, 9
SESSION = 0x3A5C

DEFAULT_DATA = {
    "users": [{"pin": "1", "name": "Ani"}, {"pin": "2", "name": "Budi"}],
    "logs": [
        {"pin": "1", "datetime": "2025-05-01 08:01:00", "status": 0, "verified": 1},
        {"pin": "1", "datetime": "2025-05-01 17:02:00", "status": 1, "verified": 1},
        {"pin": "2", "datetime": "2025-05-01 08:15:30", "status": 0, "verified": 15},
    ],
}


def checksum(payload: bytes) -> int:
    s = 0
    i = 0
    while i + 1 < len(payload):
        s += 0 if i == 2 else struct.unpack_from("<H", payload, i)[0]
        if s > 0xFFFF:
            s -= 0xFFFF
        i += 2
    if i < len(payload):
        s += payload[i]
    while s > 0xFFFF:
        s -= 0xFFFF
    return (~s) & 0xFFFF


def frame(command: int, reply_id: int, data: bytes = b"") -> bytes:
    payload = bytearray(struct.pack("<4H", command, 0, SESSION, reply_id) + data)
    struct.pack_into("<H", payload, 2, checksum(bytes(payload)))
    return MAGIC + struct.pack("<I", len(payload)) + bytes(payload)


def pack_time(text: str) -> int:
    d = datetime.strptime(text, "%Y-%m-%d %H:%M:%S")
    return ((((d.year % 100) * 12 * 31 + (d.month - 1) * 31 + d.day - 1) * 24 + d.hour) * 60 + d.minute) * 60 + d.second


def fixed(text: str, size: int) -> bytes:
    raw = text.encode("utf-8")[:size]
    return raw + b"\x00" * (size - len(raw))


def attlog_buffer(data) -> bytes:
    body = b""
    for i, log in enumerate(data["logs"]):
        body += struct.pack("<H", i + 1) + fixed(str(log["pin"]), 24)
        body += struct.pack("<BIB", int(log.get("verified", 1)), pack_time(log["datetime"]), int(log.get("status", 0)))
        body += b"\x00" * 8
    return struct.pack("<I", len(body)) + body


def user_buffer(data) -> bytes:
    body = b""
    for i, user in enumerate(data["users"]):
        body += struct.pack("<HB", i + 1, int(user.get("privilege", 0))) + fixed("", 8) + fixed(user["name"], 24)
        body += struct.pack("<I", int(user.get("card", 0))) + b"\x00" + fixed("1", 7) + b"\x00" + fixed(str(user["pin"]), 24)
    return struct.pack("<I", len(body)) + body


def make_commkey(key: int, session_id: int, ticks: int = 50) -> bytes:
    k = 0
    for i in range(32):
        k = (k << 1 | 1) if key & (1 << i) else k << 1
    k = (k + session_id) & 0xFFFFFFFF
    b = struct.pack("<I", k)
    b = bytes([b[0] ^ ord("Z"), b[1] ^ ord("K"), b[2] ^ ord("S"), b[3] ^ ord("O")])
    b = b[2:4] + b[0:2]
    t = ticks & 0xFF
    return bytes([b[0] ^ t, b[1] ^ t, t, b[3] ^ t])


class BinaryHandler(socketserver.BaseRequestHandler):
    def recv_exact(self, n):
        buf = b""
        while len(buf) < n:
            part = self.request.recv(n - len(buf))
            if not part:
                raise ConnectionError
            buf += part
        return buf

    def handle(self):
        data, comkey = self.server.data, self.server.comkey
        buffer = b""
        authed = comkey == 0
        try:
            while True:
                header = self.recv_exact(8)
                if header[:4] != MAGIC:
                    return
                payload = self.recv_exact(struct.unpack("<I", header[4:])[0])
                command, _, _, reply_id = struct.unpack_from("<4H", payload)
                body = payload[8:]
                send = self.request.sendall
                if command == CMD_CONNECT:
                    send(frame(CMD_ACK_OK if authed else CMD_ACK_UNAUTH, reply_id))
                elif command == CMD_AUTH:
                    authed = body == make_commkey(comkey, SESSION)
                    send(frame(CMD_ACK_OK if authed else CMD_ACK_UNAUTH, reply_id))
                elif not authed:
                    send(frame(CMD_ACK_UNAUTH, reply_id))
                elif command == CMD_GET_FREE_SIZES:
                    counts = [0] * 20
                    counts[4], counts[8] = len(data["users"]), len(data["logs"])
                    send(frame(CMD_ACK_OK, reply_id, struct.pack("<20i", *counts)))
                elif command == CMD_PREPARE_BUFFER:
                    wanted = struct.unpack_from("<H", body, 1)[0]
                    buffer = attlog_buffer(data) if wanted == CMD_ATTLOG_RRQ else user_buffer(data) if wanted == CMD_USERTEMP_RRQ else None
                    if buffer is None:
                        send(frame(CMD_ACK_ERROR, reply_id))
                    else:
                        send(frame(CMD_ACK_OK, reply_id, b"\x00" + struct.pack("<I", len(buffer))))
                elif command == CMD_READ_BUFFER:
                    start, size = struct.unpack_from("<ii", body)
                    chunk = buffer[start:start + size]
                    send(frame(CMD_PREPARE_DATA, reply_id, struct.pack("<I", len(chunk))))
                    for i in range(0, len(chunk), 1024):
                        send(frame(CMD_DATA, reply_id, chunk[i:i + 1024]))
                    send(frame(CMD_ACK_OK, reply_id))
                elif command == CMD_FREE_DATA:
                    buffer = b""
                    send(frame(CMD_ACK_OK, reply_id))
                elif command == CMD_EXIT:
                    send(frame(CMD_ACK_OK, reply_id))
                    return
                else:
                    send(frame(CMD_ACK_ERROR, reply_id))
        except (ConnectionError, OSError):
            return


class HttpHandler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body, ctype):
        raw = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        text = self.rfile.read(length).decode("utf-8", "replace")
        data = self.server.data
        if self.server.mode == "soap":
            self.soap(text, data)
        else:
            self.easylink(parse_qs(text), data)

    def soap(self, text, data):
        if self.path != "/iWsService":
            return self.reply(404, "not found", "text/plain")
        key = re.search(r"<ArgComKey[^>]*>(\d+)</ArgComKey>", text)
        if int(key.group(1) if key else 0) != self.server.comkey:
            return self.reply(200, "<Error>Comm Key salah</Error>", "text/xml")
        if "<GetDate>" in text:
            now = datetime.now().strftime("%Y-%m-%d %H:%M:%S")
            return self.reply(200, f"<GetDateResponse><Row><Date>{now}</Date></Row></GetDateResponse>", "text/xml")
        if "<GetAttLog>" in text:
            rows = "".join(
                f"<Row><PIN>{l['pin']}</PIN><DateTime>{l['datetime']}</DateTime><Verified>{l.get('verified', 1)}</Verified>"
                f"<Status>{l.get('status', 0)}</Status><WorkCode>0</WorkCode></Row>" for l in data["logs"])
            return self.reply(200, f"<GetAttLogResponse>{rows}</GetAttLogResponse>", "text/xml")
        if "<GetAllUserInfo>" in text:
            rows = "".join(
                f"<Row><PIN>{u['pin']}</PIN><Name>{u['name']}</Name><Password></Password><Group>1</Group>"
                f"<Privilege>0</Privilege><Card>0</Card><PIN2>{u['pin']}</PIN2></Row>" for u in data["users"])
            return self.reply(200, f"<GetAllUserInfoResponse>{rows}</GetAllUserInfoResponse>", "text/xml")
        return self.reply(200, "<Error>perintah tidak dikenal</Error>", "text/xml")

    def easylink(self, form, data):
        sn = (form.get("sn") or [""])[0]
        if sn != self.server.sn:
            return self.reply(200, json.dumps({"Result": False, "message": "SN tidak terhubung"}), "application/json")
        limit = int((form.get("limit") or ["100"])[0])
        path = self.path.strip("/")
        if path == "dev/info":
            return self.reply(200, json.dumps({"Result": True, "DEVINFO": {"SN": sn}}), "application/json")
        if path in ("scanlog/all/paging", "user/all/paging"):
            key = "scan" if path.startswith("scanlog") else "user"
            cursor = self.server.cursors.get(key, 0)
            rows = data["logs"] if key == "scan" else data["users"]
            page = rows[cursor:cursor + limit]
            more = cursor + limit < len(rows)
            self.server.cursors[key] = cursor + limit if more else 0
            if key == "scan":
                out = [{"SN": sn, "ScanDate": l["datetime"], "PIN": str(l["pin"]), "VerifyMode": l.get("verified", 1),
                        "IOMode": l.get("status", 0), "WorkCode": 0} for l in page]
            else:
                out = [{"PIN": str(u["pin"]), "Name": u["name"], "RFID": "0", "Password": "", "Privilege": 0} for u in page]
            return self.reply(200, json.dumps({"Result": True, "Data": out, "IsSession": more}), "application/json")
        return self.reply(404, json.dumps({"Result": False, "message": "not found"}), "application/json")


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("--mode", choices=["binary", "soap", "easylink"], default="binary")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--data")
    ap.add_argument("--comkey", type=int, default=0)
    ap.add_argument("--sn", default="STANDIN0001")
    ap.add_argument("--lifetime", type=float, default=120)
    args = ap.parse_args()

    data = DEFAULT_DATA
    if args.data:
        with open(args.data, encoding="utf-8") as f:
            data = json.load(f)

    if args.mode == "binary":
        socketserver.ThreadingTCPServer.allow_reuse_address = True
        server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), BinaryHandler)
    else:
        server = HTTPServer(("127.0.0.1", args.port), HttpHandler)
        server.mode, server.sn, server.cursors = args.mode, args.sn, {}
    server.data, server.comkey = data, args.comkey
    server.daemon_threads = True

    print(f"PORT {server.server_address[1]}", flush=True)
    threading.Timer(args.lifetime, server.shutdown).start()
    server.serve_forever()
    server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
