# Sourced by .ci/run: starts moto (S3 stand-in) three times on 127.0.0.1 for the cloud provider tests
# (tests/TorraRix.Cloud.Tests): plain HTTP for AWS, Wasabi and generic S3, HTTPS with a
# self-signed certificate for Cloudflare (the SDK refuses unsigned payloads over plain HTTP), and
# plain HTTP with moto's request signature checks on, for generic S3's own signing.
# Exports MOTO_URL, MOTO_TLS_URL, MOTO_AUTH_URL with MOTO_AUTH_KEY and MOTO_AUTH_SECRET,
# AWS_ENDPOINT_URL_S3 (read by AWSSDK v4), WASABI_URL (read by the factory's Wasabi provider) and
# SSL_CERT_FILE (system roots plus the test certificate).
MOTO_DIR="$CI_WORK/moto"; mkdir -p "$MOTO_DIR"
MOTO_PY=()
if command -v moto_server >/dev/null 2>&1 && moto_server --help >/dev/null 2>&1; then
  MOTO_PY=(moto_server)
elif python3 -c 'import moto.server' >/dev/null 2>&1; then
  MOTO_PY=(python3 -m moto.server)
else
  if [ -z "${APT_UPDATED:-}" ]; then apt-get update -qq && export APT_UPDATED=1; fi
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-moto python3-flask python3-flask-cors >/dev/null 2>&1 \
    || pip install -q 'moto[server]' >/dev/null 2>&1 || { echo "moto is not available"; return 1; }
  if command -v moto_server >/dev/null 2>&1; then MOTO_PY=(moto_server); else MOTO_PY=(python3 -m moto.server); fi
fi

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$MOTO_DIR/key.pem" -out "$MOTO_DIR/cert.pem" >/dev/null 2>&1 || { echo "openssl failed"; return 1; }
# The roots in force (another script's bundle or the system's) plus the test certificate.
SYS_BUNDLE="${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}"
{ [ -f "$SYS_BUNDLE" ] && cat "$SYS_BUNDLE"; cat "$MOTO_DIR/cert.pem"; } >"$MOTO_DIR/bundle.pem"
export SSL_CERT_FILE="$MOTO_DIR/bundle.pem" AWS_CA_BUNDLE="$MOTO_DIR/bundle.pem" MOTO_CERT="$MOTO_DIR/cert.pem"

read -r MOTO_PORT MOTO_TLS_PORT MOTO_AUTH_PORT < <(python3 -c '
import socket
s = [socket.socket() for _ in range(3)]
for x in s: x.bind(("127.0.0.1", 0))
print(*[x.getsockname()[1] for x in s])
for x in s: x.close()')
"${MOTO_PY[@]}" -H 127.0.0.1 -p "$MOTO_PORT" >"$MOTO_DIR/http.log" 2>&1 &
MOTO_PID=$!
CLEANUP+=("kill $MOTO_PID")
"${MOTO_PY[@]}" -H 127.0.0.1 -p "$MOTO_TLS_PORT" -c "$MOTO_DIR/cert.pem" -k "$MOTO_DIR/key.pem" >"$MOTO_DIR/tls.log" 2>&1 &
MOTO_TLS_PID=$!
CLEANUP+=("kill $MOTO_TLS_PID")

export MOTO_URL="http://127.0.0.1:$MOTO_PORT" MOTO_TLS_URL="https://127.0.0.1:$MOTO_TLS_PORT"
export AWS_ENDPOINT_URL_S3="$MOTO_URL" WASABI_URL="$MOTO_URL"
python3 - "$MOTO_URL/" "$MOTO_TLS_URL/" "$MOTO_DIR/cert.pem" <<'PY' \
  || { cat "$MOTO_DIR/http.log" "$MOTO_DIR/tls.log"; echo "moto did not start"; return 1; }
import ssl, sys, time, urllib.request
ctx = ssl.create_default_context(cafile=sys.argv[3])
for url in sys.argv[1:3]:
    for _ in range(150):
        try:
            urllib.request.urlopen(url, timeout=2, context=ctx).read(); break
        except Exception:
            time.sleep(0.2)
    else:
        sys.exit(1)
PY

# Signature checks start after the three set-up calls that make the signing user, its policy and key.
INITIAL_NO_AUTH_ACTION_COUNT=3 "${MOTO_PY[@]}" -H 127.0.0.1 -p "$MOTO_AUTH_PORT" >"$MOTO_DIR/auth.log" 2>&1 &
MOTO_AUTH_PID=$!
CLEANUP+=("kill $MOTO_AUTH_PID")
for MOTO_BOTO in python3 /usr/bin/python3; do "$MOTO_BOTO" -c 'import boto3' 2>/dev/null && break; done
read -r MOTO_AUTH_KEY MOTO_AUTH_SECRET < <("$MOTO_BOTO" - "$MOTO_AUTH_PORT" <<'PY'
import json, socket, sys, time, boto3
port = int(sys.argv[1])
for _ in range(150):
    try:
        socket.create_connection(("127.0.0.1", port), 1).close(); break
    except OSError:
        time.sleep(0.2)
iam = boto3.client("iam", endpoint_url=f"http://127.0.0.1:{port}", aws_access_key_id="test", aws_secret_access_key="test", region_name="us-east-1")
iam.create_user(UserName="signer")
iam.put_user_policy(UserName="signer", PolicyName="all", PolicyDocument=json.dumps(
    {"Version": "2012-10-17", "Statement": [{"Effect": "Allow", "Action": "*", "Resource": "*"}]}))
key = iam.create_access_key(UserName="signer")["AccessKey"]
print(key["AccessKeyId"], key["SecretAccessKey"])
PY
)
[ -n "$MOTO_AUTH_SECRET" ] || { cat "$MOTO_DIR/auth.log"; echo "moto with signature checks did not start"; return 1; }
export MOTO_AUTH_URL="http://127.0.0.1:$MOTO_AUTH_PORT" MOTO_AUTH_KEY MOTO_AUTH_SECRET
echo "moto on $MOTO_URL, $MOTO_TLS_URL and $MOTO_AUTH_URL (signature checks)"
