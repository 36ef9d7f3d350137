# Stand-in update server: packs every file of a folder into the launcher's manifest format (chunks of
# about 1 MiB, each an LZMA stream in the 13-byte-header format) in a temporary folder and serves it
# over HTTP on 127.0.0.1. Usage: server.py FOLDER EXE PORT [LAUNCHER_FILE]
import functools, hashlib, http.server, json, lzma, os, sys, tempfile, time

sha = lambda b: hashlib.sha256(b).hexdigest()
out = tempfile.mkdtemp()

def entry(path, rel):
    data = open(path, 'rb').read()
    z, chunks = '%d.lzma' % len(os.listdir(out)), []
    with open(os.path.join(out, z), 'wb') as f:
        for i in range(0, len(data), 1 << 20):
            part = data[i:i + (1 << 20)]
            packed = lzma.compress(part, format=lzma.FORMAT_ALONE)
            f.write(packed)
            chunks.append({'H': sha(part), 'S': len(packed), 'R': len(part)})
    return {'P': rel, 'S': len(data), 'H': sha(data), 'Z': z, 'C': chunks}

folder, exe, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
files = [entry(os.path.join(d, n), os.path.relpath(os.path.join(d, n), folder).replace(os.sep, '/'))
         for d, _, names in os.walk(folder) for n in sorted(names)]
launcher = entry(sys.argv[4], os.path.basename(sys.argv[4])) if len(sys.argv) > 4 else None
with open(os.path.join(out, 'manifest.json'), 'w') as f:
    json.dump({'Version': time.strftime('%Y.%m.%d'), 'Exe': exe, 'Launcher': launcher, 'Files': files}, f)
print('serving %s from %s on 127.0.0.1:%d' % (folder, out, port), flush=True)
http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=out)).serve_forever()
