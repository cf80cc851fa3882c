#!/usr/bin/env python3
"""Stand-in for the scales' lookup service, the maker's server, which can't be had here.

    python3 stubs/lookup_service.py PORT TABLE

Listens on 127.0.0.1:PORT. TABLE is a text file of lines "scaleID ip". Each 6-byte request
(client ID, Int32; scale ID, Int16; machine byte order) on a connection is answered with 24 bytes:
the client ID, two zero bytes, the scale ID and the address as NUL-padded text; a scale not in
TABLE gets its 6 request bytes back.
"""
import socket
import struct
import sys
import threading


def serve(conn, table):
    with conn:
        request = b""
        while True:
            data = conn.recv(6 - len(request))
            if not data:
                return
            request += data
            if len(request) < 6:
                continue
            client_id, scale_id = struct.unpack("=ih", request)
            address = table.get(scale_id)
            if address is None:
                conn.sendall(request)
            else:
                conn.sendall(struct.pack("=ihh16s", client_id, 0, scale_id, address.encode()))
            print("client %d asks for scale %d: %s" % (client_id, scale_id, address or "not known"), flush=True)
            request = b""


def main():
    port, table_file = int(sys.argv[1]), sys.argv[2]
    with open(table_file) as f:
        table = {int(scale_id): ip for scale_id, ip in (line.split() for line in f if line.strip())}
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen()
    print("lookup service on 127.0.0.1:%d, %d scale(s) known" % (port, len(table)), flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn, table), daemon=True).start()


if __name__ == "__main__":
    main()
