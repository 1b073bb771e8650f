# Shared part of the stand-in mail backup/restore utilities (not itself a panel part): options,
# the accounts XML read from stdin, the mail store (<MAIL_STORE_D>/<domain>/<account>/), includes,
# the log file. A dump is a tar.gz whose members are <domain>/<account>/... paths.
import os
import sys
import time
import xml.etree.ElementTree as ET
import hostlib


def parse_options(args, valued, flags):
    opts = {}
    for a in args:
        name, eq, value = a.partition("=")
        if (eq and name in valued) or (not eq and name in flags):
            opts[name] = value if eq else True
        else:
            hostlib.fail("unknown argument: " + a)
    return opts


def read_accounts():
    """[(domain, account)] from the accounts XML on stdin."""
    try:
        root = ET.fromstring(sys.stdin.read())
    except ET.ParseError as e:
        hostlib.fail("bad accounts XML on standard input: %s" % e)
    if root.tag != "Accounts":
        hostlib.fail("bad accounts XML on standard input: the root is not Accounts")
    accounts = []
    for d in root.findall("Domain"):
        for a in d.findall("Account"):
            if not d.get("Name") or not a.get("Name") or not safe(d.get("Name") + "/" + a.get("Name")):
                hostlib.fail("bad accounts XML on standard input: a bad domain or account name")
            accounts.append((d.get("Name"), a.get("Name")))
    return accounts


def safe(rel):
    parts = rel.split("/")
    return not rel.startswith("/") and ".." not in parts and "" not in parts[:2]


def read_includes(path):
    """Relative paths (<domain>/<account>[/...]) to keep, or None for everything."""
    if not path:
        return None
    try:
        with open(path, encoding="utf-8") as f:
            return [l.strip().strip("/") for l in f if l.strip()]
    except OSError as e:
        hostlib.fail("cannot read includes file: %s" % e)


def included(rel, includes):
    return includes is None or any(rel == i or rel.startswith(i + "/") for i in includes)


def store():
    return hostlib.setting("MAIL_STORE_D")


class Log:
    def __init__(self, folder, name):
        self.path = os.path.join(folder, name + ".log") if folder else None

    def __call__(self, text):
        if self.path:
            os.makedirs(os.path.dirname(self.path), exist_ok=True)
            with open(self.path, "a", encoding="utf-8") as f:
                f.write("%s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), text))
