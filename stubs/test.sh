#!/usr/bin/env bash
# Starts the stand-ins, builds and runs the tests, stops the stand-ins.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/start.sh"
trap 'bash "$here/start.sh" stop' EXIT
dotnet test "$here/../tests/App.Tests"
