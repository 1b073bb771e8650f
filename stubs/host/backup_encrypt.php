#!/usr/bin/env python3
# Stand-in for the panel's API CLI entry backup_encrypt (run by php.exe): reads the map of backup
# files (-backup-files-map FILE: <dump-files source-directory=".."><file>rel</file>...</dump-files>)
# and appends the full path of each file it was asked to encrypt to
# <PRODUCT_ROOT_D>/state/encrypted-files. It does not encrypt.
import sys
sys.dont_write_bytecode = True  # keep the stubs folder clean
import os
import xml.etree.ElementTree as ET
import hostlib

args, map_file = sys.argv[1:], None
while args:
    a = args.pop(0)
    if a == "-backup-files-map" and args:
        map_file = args.pop(0)
    elif a != "--encrypt-by-zalnotor":
        hostlib.fail("backup_encrypt: unknown argument: " + a)
if not map_file:
    hostlib.fail("backup_encrypt: -backup-files-map is required")
try:
    root = ET.parse(map_file).getroot()
except (OSError, ET.ParseError) as e:
    hostlib.fail("backup_encrypt: cannot read the backup files map: %s" % e)
if root.tag != "dump-files":
    hostlib.fail("backup_encrypt: the map's root is not dump-files")
base = root.get("source-directory", "")
files = [os.path.join(base, (f.text or "").strip()) for f in root.findall("file")]
for path in files:
    if not os.path.isfile(path):
        hostlib.fail("backup_encrypt: no such backup file: " + path)
with open(os.path.join(hostlib.state_dir(), "encrypted-files"), "a", encoding="utf-8") as out:
    out.writelines(p + "\n" for p in files)
print("Recorded %d file(s) for encryption" % len(files))
