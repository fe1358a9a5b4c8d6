"""Stand-ins for the cabinet's SSH devices, on 127.0.0.1 only, password login for the user in their state:
- router 1 (port 2221) and router 2 (port 2222): "/system reboot" counts a reboot and drops the connection.
- touch matrix computer (port 2223): a device-manager tool's "status", "enable" and "disable" of the touch device
  (the commands set as TouchMatrixStatus/Enable/Disable in appsettings.json; the verb is the command's second word).
State: /tmp/kiosk-stubs/router1.json, router2.json, touchmatrix.json (see stub_state.py).
"""
import os
import socket
import threading

import paramiko

from stub_state import RUN_DIR, state, update

DEVICES = {2221: "router1", 2222: "router2", 2223: "touchmatrix"}
CREDENTIALS = {"username": "admin", "password": "stub-secret"}
DEFAULTS = {"router1": {**CREDENTIALS, "reboots": 0}, "router2": {**CREDENTIALS, "reboots": 0},
            "touchmatrix": {**CREDENTIALS, "enabled": True}}


class Device(paramiko.ServerInterface):
    def __init__(self, name, transport):
        self.name = name
        self.transport = transport

    def get_allowed_auths(self, username):
        return "password"

    def check_auth_password(self, username, password):
        s = state(self.name, DEFAULTS[self.name])
        ok = username == s["username"] and password == s["password"]
        return paramiko.AUTH_SUCCESSFUL if ok else paramiko.AUTH_FAILED

    def check_channel_request(self, kind, chanid):
        return paramiko.OPEN_SUCCEEDED if kind == "session" else paramiko.OPEN_FAILED_ADMINISTRATIVELY_PROHIBITED

    def check_channel_exec_request(self, channel, command):
        threading.Thread(target=self.execute, args=(channel, command.decode()), daemon=True).start()
        return True

    def execute(self, channel, command):
        words = command.split()
        if self.name.startswith("router") and command.strip() == "/system reboot":
            update(self.name, {"reboots": state(self.name)["reboots"] + 1})
            self.transport.close()  # a rebooting router drops the connection
            return
        verb = words[1] if self.name == "touchmatrix" and len(words) > 1 else ""
        if verb in ("enable", "disable"):
            update(self.name, {"enabled": verb == "enable"})
            channel.sendall(f"{' '.join(words[2:])}: {verb.capitalize()}d\n1 device(s) {verb}d.\n".encode())
        elif verb == "status":
            running = "Driver is running." if state(self.name)["enabled"] else "Device is disabled."
            channel.sendall(f"{' '.join(words[2:])}\n    Name: Touch matrix\n    {running}\n1 matching device(s) found.\n".encode())
        else:
            channel.sendall_stderr(f"unknown command: {command}\n".encode())
            channel.send_exit_status(1)
            channel.close()
            return
        channel.send_exit_status(0)
        channel.close()


def serve(port, name, host_key):
    state(name, DEFAULTS[name])
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(("127.0.0.1", port))
    listener.listen(8)
    while True:
        conn, _ = listener.accept()
        transport = paramiko.Transport(conn)
        transport.add_server_key(host_key)
        try:
            transport.start_server(server=Device(name, transport))
        except (paramiko.SSHException, EOFError, OSError):
            transport.close()


if __name__ == "__main__":
    key_file = os.path.join(RUN_DIR, "ssh_host_rsa_key")
    if not os.path.exists(key_file):
        os.makedirs(RUN_DIR, exist_ok=True)
        paramiko.RSAKey.generate(2048).write_private_key_file(key_file)
    host_key = paramiko.RSAKey(filename=key_file)
    threads = [threading.Thread(target=serve, args=(port, name, host_key), daemon=True) for port, name in DEVICES.items()]
    for t in threads:
        t.start()
    threads[0].join()
