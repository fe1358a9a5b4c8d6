"""Stand-ins for the cabinet's HTTP devices, on 127.0.0.1 only:
- relay board (port 8081): GET /status.xml answers <Monitor><Relay1>..</Relay1><Relay2>..</Relay2></Monitor>;
  ?r1=1 / ?r1=0 switch relay 1 on/off, ?pl1=1 turns it off and back on after pulseSeconds; r2/pl2 for relay 2.
- UPS network card (port 8082): POST /oauth2/token gives a Bearer token for the configured user only; with it
  GET /status, /output, /powerBank, /powerService/, /powerService/suppliers/{id},
  POST /powerService/suppliers/{id}/actions/powerDown|powerCycle (answered 409 while rejectActions is true).
- Yoctopuce hub (port 4444): GET /api/{function id}.json answers the function's JSON, 404 for an unknown id.
State: /tmp/kiosk-stubs/relay.json, ups.json, yocto.json (see stub_state.py).
"""
import json
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

from stub_state import state, update

RELAY = {"Relay1": "ON", "Relay2": "ON", "pulseSeconds": 2}
UPS = {
    "username": "admin", "password": "stub-secret",
    "mode": "Online", "rejectActions": False, "activePower": 180, "voltage": 229.6, "health": "Good", "remainingTime": 1800,
    "suppliers": {
        "1": {"name": "Main outlet", "state": "on", "powerDowns": 0, "powerCycles": 0},
        "2": {"name": "Group 1", "state": "on", "powerDowns": 0, "powerCycles": 0},
        "3": {"name": "Group 2", "state": "on", "powerDowns": 0, "powerCycles": 0},
    },
}
YOCTO = {"LIQUID1.anButton1": {"calibratedValue": 0}, "LIGHT1.lightSensor": {"currentValue": 350.0}}
_tokens = set()


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, content_type="application/json"):
        data = (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


class RelayBoard(Handler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/status.xml":
            return self.answer(404, "not found", "text/plain")
        state("relay", RELAY)
        for key, value in parse_qs(url.query).items():
            relay = "Relay" + key[-1]
            if key in ("r1", "r2"):
                update("relay", {relay: "ON" if value[0] == "1" else "OFF"})
            elif key in ("pl1", "pl2") and value[0] == "1":
                current = update("relay", {relay: "OFF"})
                threading.Timer(current["pulseSeconds"], update, ("relay", {relay: "ON"})).start()
        s = state("relay")
        self.answer(200, f"<Monitor><Relay1>{s['Relay1']}</Relay1><Relay2>{s['Relay2']}</Relay2></Monitor>", "text/xml")


class Ups(Handler):
    def authorized(self):
        auth = self.headers.get("Authorization", "")
        return auth.startswith("Bearer ") and auth[7:] in _tokens

    def do_POST(self):
        s = state("ups", UPS)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        path = urlparse(self.path).path
        if path == "/oauth2/token":
            creds = json.loads(body or "{}")
            if creds.get("username") == s["username"] and creds.get("password") == s["password"]:
                token = secrets.token_hex(16)
                _tokens.add(token)
                return self.answer(200, {"access_token": token, "token_type": "bearer"})
            return self.answer(401, {"error": "invalid_grant"})
        if not self.authorized():
            return self.answer(401, {"error": "unauthorized"})
        parts = path.strip("/").split("/")  # powerService/suppliers/{id}/actions/{action}
        if len(parts) == 5 and parts[:2] == ["powerService", "suppliers"] and parts[2] in s["suppliers"]:
            supplier = s["suppliers"][parts[2]]
            if s.get("rejectActions"):
                return self.answer(409, {"error": "action rejected"})
            if parts[4] == "powerDown":
                supplier.update(state="off", powerDowns=supplier["powerDowns"] + 1)
            elif parts[4] == "powerCycle":
                supplier.update(state="on", powerCycles=supplier["powerCycles"] + 1)
            else:
                return self.answer(404, {"error": "unknown action"})
            update("ups", {"suppliers": s["suppliers"]})
            return self.answer(200, {})
        self.answer(404, {"error": "not found"})

    def do_GET(self):
        s = state("ups", UPS)
        if not self.authorized():
            return self.answer(401, {"error": "unauthorized"})
        path = urlparse(self.path).path
        if path == "/status":
            return self.answer(200, {"mode": s["mode"]})
        if path == "/output":
            return self.answer(200, {"measures": {"activePower": s["activePower"], "voltage": s["voltage"]}})
        if path == "/powerBank":
            return self.answer(200, {"status": {"health": s["health"]}, "measures": {"remainingTime": s["remainingTime"]}})
        if path == "/powerService/":
            members = [{"@id": f"/powerService/suppliers/{i}"} for i in s["suppliers"]]
            return self.answer(200, {"suppliers": {"members": members}})
        parts = path.strip("/").split("/")
        if len(parts) == 3 and parts[:2] == ["powerService", "suppliers"] and parts[2] in s["suppliers"]:
            supplier = s["suppliers"][parts[2]]
            return self.answer(200, {"identification": {"name": supplier["name"]}, "status": {"state": supplier["state"]}})
        self.answer(404, {"error": "not found"})


class YoctoHub(Handler):
    def do_GET(self):
        functions = state("yocto", YOCTO)
        path = urlparse(self.path).path
        if path == "/api.json":
            return self.answer(200, {"module": {"productName": "VirtualHub"}})
        function_id = path[len("/api/"):-len(".json")] if path.startswith("/api/") and path.endswith(".json") else ""
        if function_id in functions:
            return self.answer(200, functions[function_id])
        self.answer(404, {"error": "unknown function"})


if __name__ == "__main__":
    for name, defaults in (("relay", RELAY), ("ups", UPS), ("yocto", YOCTO)):
        state(name, defaults)
    servers = [ThreadingHTTPServer(("127.0.0.1", port), handler)
               for port, handler in ((8081, RelayBoard), (8082, Ups), (4444, YoctoHub))]
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    servers[0].serve_forever()
