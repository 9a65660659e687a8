# Sourced by .ci/run: starts coturn on 127.0.0.1 for the 010 tunnel tests.
# Instance 1 serves STUN + TURN (REST-API shared secret); instance 2 is a second STUN server
# (--stun-only) for NAT type detection; instance 3 is instance 1 with nonces that go stale after
# 2 s. Exports TUNNEL_TEST_* for tests/Belnenia.Fastr.Tunnel.Tests.
if ! command -v turnserver >/dev/null 2>&1; then
  if [ -z "${APT_UPDATED:-}" ]; then apt-get update -qq && export APT_UPDATED=1; fi
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq coturn >/dev/null || return 1
fi

# Three free port pairs (coturn also takes port+1 as its alternative port).
read -r TUNNEL_TEST_TURN_PORT TUNNEL_TEST_STUN2_PORT TUNNEL_TEST_STALE_PORT < <(python3 - <<'EOF'
import random, socket
def free(p):
    for kind in (socket.SOCK_DGRAM, socket.SOCK_STREAM):
        s = socket.socket(socket.AF_INET, kind)
        try: s.bind(("127.0.0.1", p))
        except OSError: return False
        finally: s.close()
    return True
found = []
while len(found) < 3:
    p = random.randrange(20000, 30000, 2)
    if p not in found and free(p) and free(p + 1): found.append(p)
print(*found)
EOF
)
export TUNNEL_TEST_HOST=127.0.0.1 TUNNEL_TEST_TURN_PORT TUNNEL_TEST_STUN2_PORT TUNNEL_TEST_STALE_PORT
export TUNNEL_TEST_SECRET="ci-turn-secret" TUNNEL_TEST_REALM="tunnel.test"
COTURN_DIR="$CI_WORK/coturn"; mkdir -p "$COTURN_DIR"
COTURN_COMMON=(--listening-ip=127.0.0.1 --relay-ip=127.0.0.1 --no-cli --no-tls --no-dtls)
turnserver "${COTURN_COMMON[@]}" --listening-port="$TUNNEL_TEST_TURN_PORT" \
  --use-auth-secret --static-auth-secret="$TUNNEL_TEST_SECRET" --realm="$TUNNEL_TEST_REALM" \
  --allow-loopback-peers --userdb="$COTURN_DIR/turndb" \
  --pidfile="$COTURN_DIR/turn1.pid" >"$COTURN_DIR/turn1.log" 2>&1 &
COTURN_PID1=$!
CLEANUP+=("kill $COTURN_PID1")
turnserver "${COTURN_COMMON[@]}" --listening-port="$TUNNEL_TEST_STUN2_PORT" --stun-only \
  --userdb="$COTURN_DIR/turndb2" \
  --pidfile="$COTURN_DIR/turn2.pid" >"$COTURN_DIR/turn2.log" 2>&1 &
COTURN_PID2=$!
CLEANUP+=("kill $COTURN_PID2")
turnserver "${COTURN_COMMON[@]}" --listening-port="$TUNNEL_TEST_STALE_PORT" --stale-nonce=2 \
  --use-auth-secret --static-auth-secret="$TUNNEL_TEST_SECRET" --realm="$TUNNEL_TEST_REALM" \
  --allow-loopback-peers --userdb="$COTURN_DIR/turndb3" \
  --pidfile="$COTURN_DIR/turn3.pid" >"$COTURN_DIR/turn3.log" 2>&1 &
COTURN_PID3=$!
CLEANUP+=("kill $COTURN_PID3")

for _ in $(seq 1 50); do
  if ss -lun | grep -q "127.0.0.1:$TUNNEL_TEST_TURN_PORT " && ss -lun | grep -q "127.0.0.1:$TUNNEL_TEST_STUN2_PORT " \
    && ss -lun | grep -q "127.0.0.1:$TUNNEL_TEST_STALE_PORT "; then
    break
  fi
  sleep 0.2
done
ss -lun | grep -q "127.0.0.1:$TUNNEL_TEST_TURN_PORT " || { echo "coturn did not start"; return 1; }
echo "coturn on 127.0.0.1:$TUNNEL_TEST_TURN_PORT (TURN), :$TUNNEL_TEST_STUN2_PORT (STUN) and :$TUNNEL_TEST_STALE_PORT (TURN, stale nonces)"
