#!/usr/bin/env bash
# Starts the stand-ins on this machine (IoT Hub broker, HTTP, serial and SSH devices) in the background;
# `stubs/start.sh stop` stops them. Installs the Debian packages they need when missing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/kiosk-stubs
mkdir -p "$run"

stop() {
    for pidfile in "$run"/*.pid; do
        [ -e "$pidfile" ] || continue
        pid=$(cat "$pidfile")
        kill "$pid" 2>/dev/null || true
        for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null && sleep 0.1 || break; done
        rm -f "$pidfile"
    done
}

if [ "${1:-}" = stop ]; then stop; exit 0; fi

if ! command -v mosquitto >/dev/null || ! command -v mosquitto_pub >/dev/null || ! /usr/bin/python3 -c 'import paramiko' 2>/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mosquitto mosquitto-clients python3-paramiko >/dev/null
fi

stop
rm -f "$run"/*.json
start() {
    nohup "$@" >"$run/$name.log" 2>&1 &
    echo $! >"$run/$name.pid"
}
name=hub start /usr/sbin/mosquitto -c "$here/mosquitto.conf"
cd "$here"
name=http start /usr/bin/python3 http_devices.py
name=serial start /usr/bin/python3 serial_devices.py
name=ssh start /usr/bin/python3 ssh_devices.py

for i in $(seq 1 100); do
    if (exec 3<>/dev/tcp/127.0.0.1/1883 && exec 3<>/dev/tcp/127.0.0.1/8081 && exec 3<>/dev/tcp/127.0.0.1/2223) 2>/dev/null \
        && [ -e "$run/ttyDISPLAY" ] && [ -e "$run/ttyECU" ]; then
        echo "stand-ins running, state and logs in $run"
        exit 0
    fi
    sleep 0.2
done
echo "stand-ins did not start; see $run/*.log" >&2
exit 1
