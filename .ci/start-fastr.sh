# Sourced by .ci/run: builds the Fastr server stand-in (stubs/FastrServer) once and starts two
# instances on 127.0.0.1 with separate storage roots (each holds a bucket "bucket"), so P2P
# transfers can go from one to the other. Exports FASTR_STUB_URL_A/B and FASTR_STUB_ROOT_A/B.
FASTR_DIR="$CI_WORK/fastr"; mkdir -p "$FASTR_DIR"
dotnet build stubs/FastrServer/FastrServer.csproj -c Debug -nologo -v q -o "$FASTR_DIR/bin" >"$FASTR_DIR/build.log" 2>&1 \
  || { cat "$FASTR_DIR/build.log"; echo "Fastr stand-in did not build"; return 1; }

read -r FASTR_PORT_A FASTR_PORT_B < <(python3 - <<'PY'
import socket
ports = []
socks = []
for _ in range(2):
    s = socket.socket(); s.bind(("127.0.0.1", 0)); ports.append(s.getsockname()[1]); socks.append(s)
for s in socks: s.close()
print(*ports)
PY
)
export FASTR_STUB_URL_A="http://127.0.0.1:$FASTR_PORT_A" FASTR_STUB_URL_B="http://127.0.0.1:$FASTR_PORT_B"
export FASTR_STUB_ROOT_A="$FASTR_DIR/root-a" FASTR_STUB_ROOT_B="$FASTR_DIR/root-b"
mkdir -p "$FASTR_STUB_ROOT_A/bucket" "$FASTR_STUB_ROOT_B/bucket"

Storage__Root="$FASTR_STUB_ROOT_A" dotnet "$FASTR_DIR/bin/FastrServer.dll" --urls "$FASTR_STUB_URL_A" >"$FASTR_DIR/a.log" 2>&1 &
FASTR_PID_A=$!
CLEANUP+=("kill $FASTR_PID_A")
Storage__Root="$FASTR_STUB_ROOT_B" dotnet "$FASTR_DIR/bin/FastrServer.dll" --urls "$FASTR_STUB_URL_B" >"$FASTR_DIR/b.log" 2>&1 &
FASTR_PID_B=$!
CLEANUP+=("kill $FASTR_PID_B")

python3 - "$FASTR_STUB_URL_A" "$FASTR_STUB_URL_B" <<'PY' \
  || { cat "$FASTR_DIR/a.log" "$FASTR_DIR/b.log"; echo "Fastr stand-in did not start"; return 1; }
import sys, time, urllib.request
for url in sys.argv[1:]:
    for _ in range(150):
        try:
            urllib.request.urlopen(url + "/api/license/status", timeout=2).read(); break
        except Exception:
            time.sleep(0.2)
    else:
        sys.exit(1)
PY
echo "Fastr stand-in on $FASTR_STUB_URL_A and $FASTR_STUB_URL_B"
