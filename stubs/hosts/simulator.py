#!/usr/bin/env python3
"""Stand-in for the golf simulators GSPro and AwsomeGolf: a TCP server on 127.0.0.1 that prints each
message it receives and sends each line typed on its stdin, raw, to the client. As GSPro it also answers
each message carrying ball data with {"Code":200,"Message":"Ball Data received"}.

    python3 stubs/hosts/simulator.py gspro [PORT]        (port 921 by default)
    python3 stubs/hosts/simulator.py awsomegolf [PORT]   (port 9211, AwsomeGolfConnector's, by default)
"""
import json
import socket
import sys
import threading

kind = sys.argv[1] if len(sys.argv) > 1 else 'gspro'
port = int(sys.argv[2]) if len(sys.argv) > 2 else (921 if kind == 'gspro' else 9211)
client = None


def typed():
    for line in sys.stdin:
        if client and line.strip():
            client.sendall(line.strip().encode())


server = socket.socket()
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(('127.0.0.1', port))
server.listen(1)
print(f'{kind} stand-in listening on 127.0.0.1:{port}', flush=True)
threading.Thread(target=typed, daemon=True).start()
while True:
    client, address = server.accept()
    print(f'connected {address[0]}:{address[1]}', flush=True)
    buffer = ''
    while data := client.recv(4096):
        buffer += data.decode(errors='replace')
        while buffer.lstrip().startswith('{'):
            try:
                message, end = json.JSONDecoder().raw_decode(buffer.lstrip())
            except ValueError:
                break
            buffer = buffer.lstrip()[end:]
            print('< ' + json.dumps(message), flush=True)
            if kind == 'gspro' and message.get('ShotDataOptions', {}).get('ContainsBallData'):
                client.sendall(b'{"Code":200,"Message":"Ball Data received"}')
    print('disconnected', flush=True)
    client = None
