#!/usr/bin/env python3
"""Stand-in for the Discord desktop app's Rich Presence socket: listens at $XDG_RUNTIME_DIR/discord-ipc-0
(else $TMPDIR, else /tmp), answers the handshake with READY, prints each frame it receives (SET_ACTIVITY with
the presence, or a null activity for a clear) and echoes the command back, as Discord does."""
import json, os, socket, struct, threading

path = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or os.environ.get("TMPDIR") or "/tmp", "discord-ipc-0")
if os.path.exists(path):
    os.remove(path)

def send(c, op, data):
    body = json.dumps(data).encode()
    c.sendall(struct.pack("<II", op, len(body)) + body)

def serve(c):
    with c:
        while True:
            head = c.recv(8, socket.MSG_WAITALL)
            if len(head) < 8:
                return
            op, n = struct.unpack("<II", head)
            msg = json.loads(c.recv(n, socket.MSG_WAITALL) or b"null")
            print("discord op", op, json.dumps(msg, ensure_ascii=False), flush=True)
            if op == 0:
                send(c, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1, "config": {},
                            "user": {"id": msg.get("client_id", "0"), "username": "stand-in", "discriminator": "0"}}})
            elif op == 1:
                send(c, 1, {"cmd": msg.get("cmd"), "evt": None, "nonce": msg.get("nonce"),
                            "data": (msg.get("args") or {}).get("activity")})
            elif op == 3:
                send(c, 4, msg)
            elif op == 2:
                return

s = socket.socket(socket.AF_UNIX)
s.bind(path)
s.listen()
print("discord stand-in at", path, flush=True)
while True:
    threading.Thread(target=serve, args=(s.accept()[0],), daemon=True).start()
