#!/bin/bash
# usage: tools/db/db.sh start|stop|reset [port]
# The tenant database: a private PostgreSQL 15 cluster under tools/db/out/PORT (default 55433), listening on
# 127.0.0.1 only, trust authentication for user postgres, database "tenant" loaded from
# 002_DataLayer/src/Database/*.sql in name order, "tenant_staging", its copy (the tenant's staging instance), and "tenant_config",
# another copy (the farm's configuration tenant).
# start: runs the cluster (makes and loads it the first time;
# already running is fine). reset: stops it, drops it and makes and loads it again. As root it runs as user postgres.
here=$(cd "$(dirname "$0")" && pwd)
SQL=$(cd "$here/../../002_DataLayer/src/Database" && pwd); PORT=${2:-55433}
BIN=/usr/lib/postgresql/15/bin; OUT="$here/out"; BASE="$OUT/$PORT"
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
mkdir -p "$OUT"   # a checkout that user postgres can't enter (say under /root) keeps the cluster under /var/tmp
as_pg test -x "$OUT" || BASE="/var/tmp/tenant-db-$(echo "$OUT" | md5sum | cut -c1-8)-$PORT"
DATA="$BASE/data"; LOG="$BASE/postgres.log"
psql_() { PGOPTIONS="-c client_min_messages=warning" "$BIN/psql" -X -q -h 127.0.0.1 -p "$PORT" -U postgres -v ON_ERROR_STOP=1 "$@"; }
running() { as_pg "$BIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; }
start() {
  if [ ! -f "$DATA/PG_VERSION" ]; then
    mkdir -p "$BASE"; [ "$(id -u)" = 0 ] && chown -R postgres: "$BASE"
    as_pg "$BIN/initdb" -D "$DATA" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >"$BASE/initdb.log" 2>&1 ||
      { cat "$BASE/initdb.log"; return 1; }
    printf "listen_addresses = '127.0.0.1'\nport = %s\nunix_socket_directories = ''\nfsync = off\n" "$PORT" >>"$DATA/postgresql.conf"
    printf "host all all 127.0.0.1/32 trust\n" >"$DATA/pg_hba.conf"
  fi
  running || as_pg "$BIN/pg_ctl" -D "$DATA" -l "$LOG" -w -t 60 start >/dev/null || { tail -20 "$LOG"; return 1; }
  if [ ! -f "$BASE/loaded" ]; then   # first start, or a load that failed: load again
    # SQL Server's bit (the data layer writes bools as 0/1) is the server's: every database made here takes it from template1
    psql_ -d template1 -c "UPDATE pg_cast SET castcontext = 'a' WHERE (castsource, casttarget) IN (('integer'::regtype, 'boolean'::regtype), ('boolean'::regtype, 'integer'::regtype))" >/dev/null || return 1
    psql_ -d postgres -c "DROP DATABASE IF EXISTS tenant" -c "CREATE DATABASE tenant" || return 1
    for f in "$SQL"/*.sql; do
      [ -f "$f" ] || continue
      psql_ -d tenant -f "$f" >/dev/null || { echo "loading $(basename "$f") failed"; return 1; }
    done
    # the tenant's staging instance: a copy of the loaded database on the same server (StandIn.StagingDatabase)
    psql_ -d postgres -c "DROP DATABASE IF EXISTS tenant_staging" -c "CREATE DATABASE tenant_staging TEMPLATE tenant" || return 1
    # the farm's configuration tenant ConfigDB: a copy as well (StandIn.ConfigDatabase)
    psql_ -d postgres -c "DROP DATABASE IF EXISTS tenant_config" -c "CREATE DATABASE tenant_config TEMPLATE tenant" || return 1
    touch "$BASE/loaded"
  fi
  echo "PostgreSQL runs on 127.0.0.1:$PORT (databases tenant, tenant_staging, tenant_config)"
}
stop() { if running; then as_pg "$BIN/pg_ctl" -D "$DATA" -m fast -w stop >/dev/null && echo "PostgreSQL stopped"; fi; return 0; }
case "$1" in
start) start ;;
stop) stop ;;
reset) stop; rm -rf "${BASE:?}"; start ;;
*) echo "usage: $0 start|stop|reset [port]"; exit 2 ;;
esac
