#!/usr/bin/env python3
"""Stand-in for the MU game server: a TCP port on 127.0.0.1 that accepts connections and prints them.
usage: gameserver.py <port>"""
import socket, sys

s = socket.create_server(("127.0.0.1", int(sys.argv[1])))
while True:
    c, addr = s.accept()
    print("connection from", addr, flush=True)
    c.close()
