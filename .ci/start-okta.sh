# Sourced by .ci/run: builds the Okta stand-in (stubs/Okta), makes a self-signed certificate for
# 127.0.0.1/localhost, has this machine trust it, and serves the stand-in over HTTPS on
# 127.0.0.1:443 (OktaAuthenticator calls the users/groups API without the port). Needs root for
# port 443 and the CA store; without root it sets SSL_CERT_FILE to the system bundle plus the
# certificate (port 443 then needs net.ipv4.ip_unprivileged_port_start<=443).
# Exports OKTA_STUB_ISSUER (the OktaSSO.OpenIdURL the tests use).
OKTA_DIR="$CI_WORK/okta"; mkdir -p "$OKTA_DIR"
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  if [ "$(id -u)" = 0 ]; then
    if [ -z "${APT_UPDATED:-}" ]; then apt-get update -qq && export APT_UPDATED=1; fi
    apt-get install -y -qq openssl ca-certificates >/dev/null || { echo "openssl/ca-certificates not installed"; return 1; }
  else
    command -v openssl >/dev/null || { echo "openssl missing"; return 1; }
  fi
fi
dotnet build stubs/Okta/Okta.csproj -c Debug -nologo -v q -o "$OKTA_DIR/bin" >"$OKTA_DIR/build.log" 2>&1 \
  || { cat "$OKTA_DIR/build.log"; echo "Okta stand-in did not build"; return 1; }

openssl req -x509 -newkey rsa:2048 -nodes -days 7 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$OKTA_DIR/key.pem" -out "$OKTA_DIR/cert.pem" >/dev/null 2>&1 || { echo "openssl could not make the certificate"; return 1; }
if [ "$(id -u)" = 0 ]; then
  OKTA_CA=/usr/local/share/ca-certificates/torrarix-okta-stand-in.crt
  cp "$OKTA_DIR/cert.pem" "$OKTA_CA" && update-ca-certificates >/dev/null 2>&1 || { echo "update-ca-certificates failed"; return 1; }
  CLEANUP+=("rm -f $OKTA_CA && update-ca-certificates")
else
  cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$OKTA_DIR/cert.pem" >"$OKTA_DIR/bundle.pem"
  export SSL_CERT_FILE="$OKTA_DIR/bundle.pem"
fi

Okta__DataFile="${OKTA_DATA_FILE:-$ROOT/stubs/Okta/okta-data.json}" \
Kestrel__Certificates__Default__Path="$OKTA_DIR/cert.pem" Kestrel__Certificates__Default__KeyPath="$OKTA_DIR/key.pem" \
  dotnet "$OKTA_DIR/bin/OktaStandIn.dll" --urls "https://127.0.0.1:443" >"$OKTA_DIR/okta.log" 2>&1 &
OKTA_PID=$!
CLEANUP+=("kill $OKTA_PID")
export OKTA_STUB_ISSUER="https://127.0.0.1/oauth2/default"

python3 - "$OKTA_STUB_ISSUER/.well-known/openid-configuration" "$OKTA_DIR/cert.pem" <<'PY' \
  || { cat "$OKTA_DIR/okta.log"; echo "Okta stand-in did not start"; return 1; }
import ssl, sys, time, urllib.request
ctx = ssl.create_default_context(cafile=sys.argv[2])
for _ in range(150):
    try:
        urllib.request.urlopen(sys.argv[1], timeout=2, context=ctx).read(); break
    except Exception:
        time.sleep(0.2)
else:
    sys.exit(1)
PY
echo "Okta stand-in on $OKTA_STUB_ISSUER"
