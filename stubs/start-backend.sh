#!/usr/bin/env bash
# Starts, in the background, the stand-ins for the EditVoicepack backend server (Backend/, on
# http://127.0.0.1:5080/) and for Azure Table and Blob storage (Azurite from npm, development
# account, on 127.0.0.1 ports 10000-10002, data kept in memory), and waits until both answer.
# The server creates the DataUpdate tables and the troubleshooting blob container at its start.
# Stops with an error when a port is taken already or when Azurite or the server has ended.
set -euo pipefail
cd "$(dirname "$0")"
for port in 10000 10001 10002 5080; do
    if (: </dev/tcp/127.0.0.1/$port) 2>/dev/null; then echo "Port $port is in use already." >&2; exit 1; fi
done
[ -x node_modules/.bin/azurite ] || npm ci --no-audit --no-fund
dotnet build Backend -v q -nologo
node_modules/.bin/azurite --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 \
    --inMemoryPersistence --disableTelemetry --silent &
azurite=$!
backend=
# Stops what it started and the script when one of its processes has ended.
running() {
    for pid in $azurite $backend; do
        kill -0 $pid 2>/dev/null && continue
        echo "Azurite or the server has ended." >&2
        kill $azurite $backend 2>/dev/null || true
        exit 1
    done
}
until (: </dev/tcp/127.0.0.1/10002) 2>/dev/null; do running; sleep 1; done
dotnet Backend/bin/Debug/net10.0/Backend.dll &
backend=$!
until curl -sf -o /dev/null http://127.0.0.1:5080/api/v1/DirectUris; do running; sleep 1; done
echo "Backend stand-in on http://127.0.0.1:5080/, Azurite on 127.0.0.1:10000-10002."
echo "Stop them with: kill $backend $azurite"
