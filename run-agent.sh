#!/usr/bin/env bash
# Starts the backend stand-in (stubs/Backend on http://127.0.0.1:5080, when it is in the checkout)
# and then the desktop agent (001), whose API answers on http://127.0.0.1:5000 (Settings:HostUrl in
# 001_TorraRixDesktopAgent/appsettings.json), e.g. /Management/health and /swagger.
# Extra arguments go to the agent (e.g. --Settings:HostUrl=http://127.0.0.1:5001). Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"
BACKEND_URL=http://127.0.0.1:5080
if [ -d stubs/Backend ]; then
  dotnet build stubs/Backend -nologo -v q -clp:ErrorsOnly
  setsid dotnet run --no-build --project stubs/Backend --urls "$BACKEND_URL" &
  BACKEND_PID=$!
  trap 'kill -- -$BACKEND_PID 2>/dev/null || true' EXIT
  for _ in $(seq 1 60); do
    curl -s -o /dev/null "$BACKEND_URL/" && break
    kill -0 "$BACKEND_PID" 2>/dev/null || { echo "backend stand-in did not start" >&2; exit 1; }
    sleep 1
  done
fi
dotnet run --project 001_TorraRixDesktopAgent -- "$@"
