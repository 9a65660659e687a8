# Sourced by .ci/run: builds the TorraRix backend stand-in (stubs/Backend) once and starts it on a
# free 127.0.0.1 port with its test routes (/test/outbox, /test/activate_subscription) switched on.
# Exports TORRARIX_BACKEND_URL (ending with '/'), the agent's Settings:ServiceUrl and LoginUrl in tests.
BACKEND_DIR="$CI_WORK/backend"; mkdir -p "$BACKEND_DIR"
for _try in 1 2; do
  dotnet build stubs/Backend/Backend.csproj -c Debug -nologo -v q -o "$BACKEND_DIR/bin" >"$BACKEND_DIR/build.log" 2>&1 && break
  [ "$_try" = 2 ] && { cat "$BACKEND_DIR/build.log"; echo "backend stand-in did not build"; return 1; }
done

BACKEND_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1]); s.close()')
export TORRARIX_BACKEND_URL="http://127.0.0.1:$BACKEND_PORT/"
Backend__TestRoutes=true dotnet "$BACKEND_DIR/bin/TorraRix.Backend.Stub.dll" --urls "http://127.0.0.1:$BACKEND_PORT" \
  >"$BACKEND_DIR/backend.log" 2>&1 &
BACKEND_PID=$!
CLEANUP+=("kill $BACKEND_PID")

# Ready once it answers anything over HTTP (an unknown path answers 404).
python3 - "$TORRARIX_BACKEND_URL" "$BACKEND_PID" <<'PY' \
  || { cat "$BACKEND_DIR/backend.log"; echo "backend stand-in did not start"; return 1; }
import os, sys, time, urllib.error, urllib.request
url, pid = sys.argv[1], int(sys.argv[2])
for _ in range(300):
    try:
        urllib.request.urlopen(url, timeout=2).read(); sys.exit(0)
    except urllib.error.HTTPError:
        sys.exit(0)
    except Exception:
        try: os.kill(pid, 0)
        except OSError: sys.exit(1)
        time.sleep(0.2)
sys.exit(1)
PY
echo "backend stand-in on $TORRARIX_BACKEND_URL"
