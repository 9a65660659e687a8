# Sourced by .ci/run: starts a PostgreSQL 15 cluster on 127.0.0.1 for the data-access tests
# (tests/TorraRix.DataAccess.Tests). Exports TORRARIX_TEST_DB, an Npgsql connection string for the
# superuser "postgres"; each test class creates and drops its own database through it.
PG_BIN=/usr/lib/postgresql/15/bin
if [ ! -x "$PG_BIN/initdb" ]; then
  if [ -z "${APT_UPDATED:-}" ]; then apt-get update -qq && export APT_UPDATED=1; fi
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null || return 1
  [ -x "$PG_BIN/initdb" ] || PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi

PG_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()')
PG_PASSWORD="torrarix-ci"
PG_DIR="$CI_WORK/postgres"
mkdir -p "$PG_DIR"
PG_AS=()
# initdb and the server refuse to run as root: run them as the postgres user, who needs to reach
# the data folder.
if [ "$(id -u)" = 0 ]; then
  chmod a+x "$CI_WORK"
  chown postgres "$PG_DIR"
  PG_AS=(runuser -u postgres --)
fi
echo "$PG_PASSWORD" >"$PG_DIR/pwfile"
"${PG_AS[@]}" "$PG_BIN/initdb" -D "$PG_DIR/data" -U postgres --pwfile="$PG_DIR/pwfile" \
  --auth=scram-sha-256 -E UTF8 --locale=C >"$PG_DIR/initdb.log" 2>&1 || { cat "$PG_DIR/initdb.log"; return 1; }
"${PG_AS[@]}" "$PG_BIN/pg_ctl" -D "$PG_DIR/data" -l "$PG_DIR/server.log" -w -t 60 \
  -o "-c listen_addresses=127.0.0.1 -p $PG_PORT -k $PG_DIR -c max_connections=300 -c fsync=off" \
  start >/dev/null || { cat "$PG_DIR/server.log"; return 1; }
CLEANUP+=("${PG_AS[*]} $PG_BIN/pg_ctl -D $PG_DIR/data -m fast stop")

"$PG_BIN/pg_isready" -h 127.0.0.1 -p "$PG_PORT" -t 30 >/dev/null || { echo "PostgreSQL did not start"; return 1; }
export TORRARIX_TEST_DB="Host=127.0.0.1;Port=$PG_PORT;Database=postgres;Username=postgres;Password=$PG_PASSWORD"
echo "PostgreSQL on 127.0.0.1:$PG_PORT"
