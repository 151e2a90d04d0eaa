#!/usr/bin/env python3
"""Stand-in for the game server: TCP 127.0.0.1:7171 answers the launcher's 8-byte 'info'
request with an XML status (PLAYERS online, uptime in seconds since this stand-in started),
then closes. Usage: game.py [PLAYERS]"""
import socketserver, sys, time

started = time.time()
players = int(sys.argv[1]) if len(sys.argv) > 1 else 0

class Info(socketserver.StreamRequestHandler):
    def handle(self):
        if self.rfile.read(8) == b'\x06\x00\xff\xffinfo':
            self.wfile.write(('<?xml version="1.0"?><tsqp version="1.0"><serverinfo uptime="%d"/>'
                              '<players online="%d"/></tsqp>' % (time.time() - started, players)).encode())

socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', 7171), Info).serve_forever()
