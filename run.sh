#!/usr/bin/env bash
# Builds the game, starts the game server stand-in on the port of config.json's appUrl, runs the
# player for FRAMES frames (default 600, 60 a second), then stops the server.
# usage: ./run.sh [FRAMES] [player options, e.g. --require-builder]
set -euo pipefail
cd "$(dirname "$0")"
FRAMES="${1:-600}"
shift || true
RESOURCES=001_EVVONEX/src/Assets/Resources
PORT="$(sed -n 's/.*"appUrl"[^"]*"http:\/\/127\.0\.0\.1:\([0-9]*\).*/\1/p' "$RESOURCES/config.json")"

dotnet build stubs/GameServer/GameServer.csproj -nologo -v:q -clp:NoSummary
dotnet build player/Player.csproj -nologo -v:q -clp:NoSummary

dotnet stubs/GameServer/bin/Debug/net10.0/GameServer.dll "$PORT" "$RESOURCES" &
SERVER=$!
trap 'kill $SERVER 2>/dev/null || true; wait $SERVER 2>/dev/null || true' EXIT
for _ in $(seq 100); do
	(echo > "/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break
	sleep 0.1
done

dotnet player/bin/Debug/net10.0/Player.dll "$FRAMES" "$@"
