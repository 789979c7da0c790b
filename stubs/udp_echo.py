#!/usr/bin/env python3
# Stand-in for the echo peer that UdpSession.test() ("echotest") expects on
# 127.0.0.1:9999: it answers each datagram with its own bytes. Stop it with Ctrl+C.
import socket

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", 9999))
while True:
    data, sender = sock.recvfrom(65536)
    sock.sendto(data, sender)
