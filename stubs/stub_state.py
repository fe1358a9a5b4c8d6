"""State of the device stand-ins: one JSON file per device under /tmp/kiosk-stubs, re-read on every request.

A stand-in calls state(name, defaults) and update(name, changes); a person or a test reads the file or changes it:
    python3 stubs/stub_state.py ups                      # print the UPS stand-in's state
    python3 stubs/stub_state.py ups mode='On Battery'    # change it (values are JSON, else text)
"""
import json
import os
import sys
import threading

RUN_DIR = os.environ.get("KIOSK_STUBS_DIR", "/tmp/kiosk-stubs")
_lock = threading.Lock()


def _path(name):
    return os.path.join(RUN_DIR, name + ".json")


def state(name, defaults=None):
    with _lock:
        try:
            with open(_path(name)) as f:
                return json.load(f)
        except (OSError, ValueError):
            if defaults is None:
                raise
            _save(name, defaults)
            return dict(defaults)


def update(name, changes):
    with _lock:
        with open(_path(name)) as f:
            current = json.load(f)
        current.update(changes)
        _save(name, current)
        return current


def _save(name, data):
    os.makedirs(RUN_DIR, exist_ok=True)
    tmp = _path(name) + ".tmp"
    with open(tmp, "w") as f:
        json.dump(data, f, indent=2)
    os.replace(tmp, _path(name))


if __name__ == "__main__":
    changes = {}
    for arg in sys.argv[2:]:
        key, value = arg.split("=", 1)
        try:
            changes[key] = json.loads(value)
        except ValueError:
            changes[key] = value
    print(json.dumps(update(sys.argv[1], changes) if changes else state(sys.argv[1]), indent=2))
