#!/usr/bin/env bash
# Starts, in the background, the stand-ins for the EditVoicepack backend server (Backend/, on
# http://127.0.0.1:5080/) and for Azure Table and Blob storage (Azurite from npm, development
# account, on 127.0.0.1 ports 10000-10002, data kept in memory), and waits until both answer.
# The server creates the DataUpdate tables and the troubleshooting blob container at its start.
set -euo pipefail
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite ] || npm ci --no-audit --no-fund
dotnet build Backend -v q -nologo
node_modules/.bin/azurite --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 \
    --inMemoryPersistence --disableTelemetry --silent &
azurite=$!
until (: </dev/tcp/127.0.0.1/10002) 2>/dev/null; do sleep 1; done
dotnet Backend/bin/Debug/net10.0/Backend.dll &
backend=$!
until curl -sf -o /dev/null http://127.0.0.1:5080/api/v1/DirectUris; do sleep 1; done
echo "Backend stand-in on http://127.0.0.1:5080/, Azurite on 127.0.0.1:10000-10002."
echo "Stop them with: kill $backend $azurite"
