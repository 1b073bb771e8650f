# Shared helpers of the stand-in host's utilities (not itself a panel part): the settings file
# named by PSA_SETTINGS (the stand-in registry), the state folder, progress records.
import os
import sys


def settings():
    path = os.environ.get("PSA_SETTINGS")
    if not path or not os.path.isfile(path):
        fail("PSA_SETTINGS does not name a settings file")
    values = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            name, eq, value = line.rstrip("\r\n").partition("=")
            if eq and name.strip():
                values[name.strip()] = value
    return values


def setting(name):
    value = settings().get(name)
    if not value:
        fail("setting %s is not set" % name)
    return value


def state_dir():
    path = os.path.join(setting("PRODUCT_ROOT_D"), "state")
    os.makedirs(path, exist_ok=True)
    return path


def fail(message, code=1):
    sys.stderr.write(message + "\n")
    sys.exit(code)


def progress(kind, text=""):
    """A progress record: the text, then a line holding only "." followed by CR."""
    sys.stdout.write("%s:%s\n.\r\n" % (kind, text))
    sys.stdout.flush()
