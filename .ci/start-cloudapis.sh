# Sourced by .ci/run: builds the cloud API stand-in (stubs/CloudApis: Google Cloud Storage JSON API,
# Google Drive v3, Microsoft Graph OneDrive and their token endpoints) and starts it on 127.0.0.1.
# Exports CLOUDAPIS_URL and the provider settings GOOGLE_STORAGE_URL, GOOGLE_APIS_URL, MICROSOFT_GRAPH_URL.
CA_DIR="$CI_WORK/cloudapis"; mkdir -p "$CA_DIR"
dotnet build stubs/CloudApis/CloudApis.csproj -c Debug -nologo -v q -o "$CA_DIR/bin" >"$CA_DIR/build.log" 2>&1 \
  || { cat "$CA_DIR/build.log"; echo "cloud API stand-in did not build"; return 1; }
CA_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()')
export CLOUDAPIS_URL="http://127.0.0.1:$CA_PORT"
Storage__Root="$CA_DIR/root" dotnet "$CA_DIR/bin/CloudApis.dll" --urls "$CLOUDAPIS_URL" >"$CA_DIR/server.log" 2>&1 &
CA_PID=$!
CLEANUP+=("kill $CA_PID")
export GOOGLE_STORAGE_URL="$CLOUDAPIS_URL/storage/v1/" GOOGLE_APIS_URL="$CLOUDAPIS_URL" MICROSOFT_GRAPH_URL="$CLOUDAPIS_URL"
python3 - "$CLOUDAPIS_URL/" <<'PY' || { cat "$CA_DIR/server.log"; echo "cloud API stand-in did not start"; return 1; }
import sys, time, urllib.request
for _ in range(150):
    try:
        urllib.request.urlopen(sys.argv[1], timeout=2).read(); break
    except Exception:
        time.sleep(0.2)
else:
    sys.exit(1)
PY
echo "cloud API stand-in on $CLOUDAPIS_URL"
