# Sourced by .ci/run (after start-moto.sh, which it needs): builds the stand-in for the outside APIs
# of 005's services (stubs/ServiceApis: IDrive e2 reseller API, Storj, Stripe, AdSignal) and starts
# it on 127.0.0.1. IDrive storage domains name moto's HTTPS address; Storj buckets live on moto.
# Exports SERVICE_APIS_URL, ADSIGNAL_USER_ID and ADSIGNAL_API_TOKEN.
SVC_DIR="$CI_WORK/serviceapis"; mkdir -p "$SVC_DIR"
[ -n "${MOTO_URL:-}" ] && [ -n "${MOTO_TLS_URL:-}" ] || { echo "start-serviceapis.sh needs moto (start-moto.sh)"; return 1; }
dotnet build stubs/ServiceApis/ServiceApis.csproj -c Debug -nologo -v q -o "$SVC_DIR/bin" >"$SVC_DIR/build.log" 2>&1 \
  || { cat "$SVC_DIR/build.log"; echo "ServiceApis stand-in did not build"; return 1; }

SVC_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()')
export SERVICE_APIS_URL="http://127.0.0.1:$SVC_PORT" ADSIGNAL_USER_ID=7 ADSIGNAL_API_TOKEN="adsignal-$RANDOM$RANDOM"
IDrive__StorageDomain="${MOTO_TLS_URL#https://}" Storj__S3Url="$MOTO_URL" \
AdSignal__UserId="$ADSIGNAL_USER_ID" AdSignal__ApiToken="$ADSIGNAL_API_TOKEN" \
  dotnet "$SVC_DIR/bin/ServiceApis.dll" --urls "$SERVICE_APIS_URL" >"$SVC_DIR/server.log" 2>&1 &
SVC_PID=$!
CLEANUP+=("kill $SVC_PID")

python3 - "$SERVICE_APIS_URL/" <<'PY' || { cat "$SVC_DIR/server.log"; echo "ServiceApis stand-in did not start"; return 1; }
import sys, time, urllib.request
for _ in range(150):
    try:
        urllib.request.urlopen(sys.argv[1], timeout=2).read(); sys.exit(0)
    except Exception:
        time.sleep(0.2)
sys.exit(1)
PY
echo "ServiceApis stand-in on $SERVICE_APIS_URL"
