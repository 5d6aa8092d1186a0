#!/usr/bin/env bash
# Starts NomSod's desktop client here, on what the build made: the hub stand-in on 127.0.0.1
# with one profile (the first argument, "test" by default), the bridge stand-in beside the
# client's exe with its node.exe launcher on PATH, and the client under Mono pointed at the hub.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
port="${NOMSOD_HUB_PORT:-8765}"
client="$stubs/../007_NomSodDesktop/bin/Debug/net48"
mkdir -p "$client/dist/src"
cp "$stubs/NomSodBridge/http-sse-main.js" "$client/dist/src/"
mono "$stubs/NomSodHub/bin/Debug/net48/NomSodHub.exe" "$port" "${1:-test}" &
hub=$!
trap 'kill $hub' EXIT
sleep 1
PATH="$stubs/NomSodBridge:$PATH" NOMSOD_HUB_URL="http://127.0.0.1:$port" mono "$client/NomSodDesktop.exe"
