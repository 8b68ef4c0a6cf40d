#!/usr/bin/env bash
# Runs a command with the stand-in server (stubs/standin.py) up: starts it on a free port, points HTTPS_PROXY and
# SSL_CERT_FILE at it (SOLVOTEC_STANDIN names its state folder), runs the command and stops the server by its pid.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=$(mktemp -d)
python3 "$here/standin.py" --state "$state" &
pid=$!
trap 'kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; rm -rf "$state"' EXIT
for _ in $(seq 150); do [ -s "$state/port" ] && break; kill -0 "$pid" 2>/dev/null || exit 1; sleep 0.2; done
[ -s "$state/port" ] || { echo "stand-in did not start" >&2; exit 1; }
export HTTPS_PROXY="http://127.0.0.1:$(cat "$state/port")" SSL_CERT_FILE="$state/ca.pem" SOLVOTEC_STANDIN="$state"
"$@"
