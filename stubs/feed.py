#!/usr/bin/env python3
"""Stand-in for the product's download feed.

Lays out in ROOT the tree that the embedded manifest (src/DynamicResources/manifest.xml)
describes: each entry file of stubs/feed zipped at EntriesRelativeUri/Uri, the SourceX64 and
SourceX86 runtime bundles as byte-stable stored zips (so their SHA1 holds on any machine), and the
WebView2 installer stand-in (stubs/webview2) built with Mono's mcs at the WebView2Url path. Sizes
and hashes are checked against the manifest. Then it serves ROOT on 127.0.0.1 at the BaseUri's
port with python3's http.server until stopped.

Usage: python3 stubs/feed.py ROOT
"""
import functools
import hashlib
import http.server
import io
import os
import subprocess
import sys
import zipfile
import xml.etree.ElementTree as ET
from urllib.parse import urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
MANIFEST = os.path.join(HERE, '..', 'src', 'DynamicResources', 'manifest.xml')
FILES = os.path.join(HERE, 'feed')
BUNDLE_FILES = ['zaldeRiaDemo.exe', 'zaldeRiaDemo.dll.config', 'icon.ico']


def read(name):
    with open(os.path.join(FILES, name), 'rb') as f:
        return f.read()


def stored_zip(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_STORED) as archive:
        for name, data in files:
            info = zipfile.ZipInfo(name, date_time=(2020, 1, 1, 0, 0, 0))
            info.create_system = 3
            info.external_attr = 0o644 << 16
            archive.writestr(info, data)
    return buffer.getvalue()


def check(element, data, what):
    size, sha1 = len(data), hashlib.sha1(data).hexdigest()
    if element.get('Size') != str(size) or element.get('Hash') != sha1:
        sys.exit(f'{what}: the manifest says Size={element.get("Size")} Hash={element.get("Hash")}, '
                 f'the feed serves Size={size} Hash={sha1}')


def write(root, relative_uri, data):
    path = os.path.join(root, *relative_uri.split('/'))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data)
    return path


def layout(root, manifest):
    entries_uri = manifest.findtext('EntriesRelativeUri')
    for entry in manifest.find('Entries'):
        target = entry.find('Targets').findtext('Path')
        data = read(target)
        check(entry, data, target)
        write(root, f'{entries_uri}/{entry.findtext("Uri")}', stored_zip([(target, data)]))

    for tag, platform in (('SourceX64', 'x64'), ('SourceX86', 'x86')):
        source = manifest.find(tag)
        runtime = f'{platform} desktop runtime stand-in\n'.encode()
        data = stored_zip([(name, read(name)) for name in BUNDLE_FILES] + [('runtime.txt', runtime)])
        check(source, data, tag)
        write(root, source.findtext('Uri'), data)

    installer = write(root, urlparse(manifest.findtext('WebView2Url')).path.lstrip('/'), b'')
    subprocess.run(['mcs', '-nologo', '-out:' + installer, os.path.join(HERE, 'webview2', 'WebView2Setup.cs')],
                   check=True)


class QuietHandler(http.server.SimpleHTTPRequestHandler):
    def log_message(self, format, *args):
        pass


def main():
    if len(sys.argv) != 2:
        sys.exit(__doc__)
    root = os.path.abspath(sys.argv[1])
    manifest = ET.parse(MANIFEST).getroot()
    layout(root, manifest)

    port = urlparse(manifest.findtext('BaseUri')).port
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(QuietHandler, directory=root))
    print(f'serving {root} on http://127.0.0.1:{port}/', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
