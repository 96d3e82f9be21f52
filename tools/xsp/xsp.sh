#!/bin/bash
# usage: tools/xsp/xsp.sh start|stop [port]
# Serves the web root 001_SaaSWebUI/src with Debian's xsp4, patched for Mono 6.8 (make-xsp4.sh), on 127.0.0.1.
# Log: tools/xsp/out/xsp-PORT.log. Build first (tools/test.sh or dotnet build SaaS.WebUI.csproj); xsp4 stops
# serving when bin/ or web.config change, so stop it before a build. start also starts the tenant database
# (tools/db/db.sh start on the port of StandIn.ConnectionString in web.config); stop leaves the database
# running (tools/db/db.sh stop stops it).
here=$(cd "$(dirname "$0")" && pwd)
ROOT=$(cd "$here/../../001_SaaSWebUI/src" && pwd); PORT=${2:-8080}
OUT="$here/out"; PIDF="$OUT/xsp-$PORT.pid"; LOG="$OUT/xsp-$PORT.log"
case "$1" in
start)
  "$here/../db/db.sh" start "$(sed -n 's/.*"StandIn.ConnectionString".*Port=\([0-9]*\).*/\1/p' "$ROOT/web.config")" || exit 1
  { [ -x "$OUT/xsp4" ] && [ -f "$OUT/xsp4.exe.config" ]; } || "$here/make-xsp4.sh" "$OUT" || exit 1
  mkdir -p "$ROOT/App_Data"
  # --applications with an absolute path (else "/" is the current directory); --nonstop (no terminal)
  MONO_IOMAP=all nohup "$OUT/xsp4" --port "$PORT" --address 127.0.0.1 --root "$ROOT" --applications "/:$ROOT" \
        --nonstop --pidfile "$PIDF" > "$LOG" 2>&1 < /dev/null &
  for i in $(seq 1 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && { echo "xsp4 serves $ROOT on http://127.0.0.1:$PORT/"; exit 0; }
    sleep 0.3
  done
  echo "xsp4 did not come up"; cat "$LOG"; exit 1 ;;
stop)
  if [ -f "$PIDF" ]; then kill "$(cat "$PIDF")" 2>/dev/null; rm -f "$PIDF"; echo "xsp4 stopped"; fi ;;
*) echo "usage: $0 start|stop [port]"; exit 2 ;;
esac
