# Sourced by .ci/run: installs Azurite (npm package "azurite", once, into $TORRARIX_TOOLS or
# /opt/torrarix-tools) and starts its blob service on 127.0.0.1 for the Azure provider test.
# Exports AZURITE_BLOB_URL: the account's ServiceUrl (http://127.0.0.1:PORT/devstoreaccount1).
AZ_TOOLS="${TORRARIX_TOOLS:-/opt/torrarix-tools}/azurite"
if [ ! -x "$AZ_TOOLS/node_modules/.bin/azurite-blob" ]; then
  if ! command -v npm >/dev/null 2>&1; then
    if [ -z "${APT_UPDATED:-}" ]; then apt-get update -qq && export APT_UPDATED=1; fi
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq nodejs npm >/dev/null || return 1
  fi
  mkdir -p "$AZ_TOOLS"
  npm install --prefix "$AZ_TOOLS" --no-audit --no-fund --silent azurite@3 >/dev/null \
    || { echo "azurite install failed"; return 1; }
fi

AZ_DIR="$CI_WORK/azurite"; mkdir -p "$AZ_DIR"
AZ_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()')
"$AZ_TOOLS/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$AZ_PORT" --location "$AZ_DIR" \
  --skipApiVersionCheck --silent >"$AZ_DIR/azurite.log" 2>&1 &
AZ_PID=$!
CLEANUP+=("kill $AZ_PID")
export AZURITE_BLOB_URL="http://127.0.0.1:$AZ_PORT/devstoreaccount1"
python3 - "$AZ_PORT" <<'PY' || { cat "$AZ_DIR/azurite.log"; echo "Azurite did not start"; return 1; }
import socket, sys, time
for _ in range(150):
    try:
        socket.create_connection(("127.0.0.1", int(sys.argv[1])), timeout=2).close(); break
    except OSError:
        time.sleep(0.2)
else:
    sys.exit(1)
PY
echo "Azurite blob on $AZURITE_BLOB_URL"
