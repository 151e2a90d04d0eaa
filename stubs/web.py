#!/usr/bin/env python3
"""Stand-in for the launcher's web and update servers (updates.example, launcher.example and
kronoson.example): one HTTPS server on 127.0.0.1:443 serving DATA as plain files.
When it starts it writes DATA/client/manifest.json from DATA/client/files: "files" maps each
path ('/' separated) to its zlib CRC-32 in lowercase hex, "binary" names the top-level .exe
with its CRC, and "version" is this start in milliseconds since 1970.
Usage: web.py DATA CERT KEY"""
import functools, http.server, json, os, ssl, sys, time, zlib

data, cert, key = sys.argv[1:4]
files = os.path.join(data, 'client', 'files')
os.makedirs(files, exist_ok=True)
manifest = {'files': {}, 'version': int(time.time() * 1000)}
for root, _, names in os.walk(files):
    for name in names:
        rel = os.path.relpath(os.path.join(root, name), files).replace(os.sep, '/')
        crc = 0
        with open(os.path.join(root, name), 'rb') as f:
            for block in iter(lambda: f.read(1 << 20), b''):
                crc = zlib.crc32(block, crc)
        if '/' not in rel and rel.endswith('.exe'):
            manifest['binary'] = {'file': rel, 'checksum': '%x' % crc}
        else:
            manifest['files'][rel] = '%x' % crc
with open(os.path.join(data, 'client', 'manifest.json'), 'w') as f:
    json.dump(manifest, f)

server = http.server.ThreadingHTTPServer(
    ('127.0.0.1', 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=data))
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
