# Local SMTP sink on 127.0.0.1 for the mail tests (011, 005): every message lands as a file in SMTP_TEST_DIR.
command -v python3 >/dev/null || { apt-get update -qq && apt-get install -y -qq python3 >/dev/null; }
export SMTP_TEST_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
export SMTP_TEST_DIR="$CI_WORK/smtp"
python3 .ci/smtp_sink.py "$SMTP_TEST_PORT" "$SMTP_TEST_DIR" >"$CI_WORK/smtp.log" 2>&1 &
SMTP_PID=$!
CLEANUP+=("kill $SMTP_PID")
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$SMTP_TEST_PORT) 2>/dev/null && break; sleep 0.1; done
