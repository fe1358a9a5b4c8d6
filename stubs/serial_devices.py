"""Stand-ins for the cabinet's serial devices, each on a pseudo-terminal linked from /tmp/kiosk-stubs:
- ECU (ttyECU): keeps sending CR-terminated status lines built from its state
  (fan speeds and targets, internal and intake temperature, air filters, enclosure, flags, uptime).
- Display (ttyDISPLAY): echoes each command, then answers: C1 31 and E7 30 one byte; 81/E0/B4/B5/B6 3F the value
  as 2 ASCII hex digits (set with 2 digits); 9D 3F the gamma code (set with a code); CB 30 the 8-character
  firmware; 98 3F the source ("P1", "H1", "A1"), 98 plus a source switches it; C8 30/31 LCD soft off/on.
State: /tmp/kiosk-stubs/ecu.json and display.json (see stub_state.py).
"""
import fcntl
import os
import struct
import termios
import threading
import time
import tty

from stub_state import RUN_DIR, state, update

ECU = {"fans": [0, 2300, 0, 2300, 5, 2200, 0, 0], "internalTemp": 25.4, "intakeTemp": 25.8,
       "airFilters": "normal", "enclosure": "closed", "flags": "0010_0000"}
DISPLAY = {"brightness": 80, "backlight": 70, "red": 50, "green": 50, "blue": 50, "gamma": "2",
           "firmware": "FW012345", "source": "P1", "soft": "on"}
VALUES = {0x81: "brightness", 0xE0: "backlight", 0xB4: "red", 0xB5: "green", 0xB6: "blue"}


def open_pty(name):
    master, slave = os.openpty()
    tty.setraw(slave)
    link = os.path.join(RUN_DIR, name)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    return master, slave  # the slave stays open here, so the master never reads EIO between the program's opens


def run_ecu():
    master, slave = open_pty("ttyECU")
    started = time.time()
    while True:
        s = state("ecu", ECU)
        fields = [str(f) for f in s["fans"]] + [str(s["internalTemp"]), str(s["intakeTemp"]), s["airFilters"],
                                                s["enclosure"], s["flags"], f"{int(time.time() - started)}s"]
        if struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0" * 4))[0] == 0:  # at most one line queued
            os.write(master, (", ".join(fields) + "\r").encode())
        time.sleep(0.2)


def run_display():
    state("display", DISPLAY)
    master, slave = open_pty("ttyDISPLAY")
    read = lambda: os.read(master, 1)[0]
    while True:
        cmd = bytes([read()])
        s = state("display", DISPLAY)
        if cmd[0] not in (0xC1, 0xE7, 0xCB, 0xC8, 0x98, 0x9D, *VALUES):
            continue
        cmd += bytes([read()])
        answer = b""
        if cmd in (b"\xC1\x31", b"\xE7\x30"):
            answer = b"\x06"
        elif cmd == b"\xCB\x30":
            answer = s["firmware"].encode()[:8].ljust(8)
        elif cmd[0] == 0xC8:
            update("display", {"soft": "on" if cmd[1] == 0x31 else "off"})
        elif cmd[0] == 0x98:
            if cmd[1] == 0x3F:
                answer = s["source"].encode()
            else:
                cmd += bytes([read()])
                update("display", {"source": cmd[1:].decode()})
        elif cmd[0] == 0x9D:
            if cmd[1] != 0x3F:
                s = update("display", {"gamma": chr(cmd[1])})
            answer = s["gamma"].encode()
        else:
            key = VALUES[cmd[0]]
            if cmd[1] != 0x3F:
                cmd += bytes([read()])
                s = update("display", {key: int(cmd[1:].decode(), 16)})
            answer = f"{s[key]:02X}".encode()
        termios.tcflush(slave, termios.TCIFLUSH)  # drop answers nobody read
        os.write(master, cmd + answer)


if __name__ == "__main__":
    os.makedirs(RUN_DIR, exist_ok=True)
    threading.Thread(target=run_ecu, daemon=True).start()
    run_display()
