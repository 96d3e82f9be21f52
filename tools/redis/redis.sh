#!/bin/bash
# Debian's redis-server for the Redis cache (011_HEAT/src/Cache/Redis, appSetting IdentityRedisCache):
#   tools/redis/redis.sh start|stop [PORT]   (default 6380; 127.0.0.1 only, nothing saved to disk; files in tools/redis/out/PORT)
cd "$(dirname "$0")"
cmd=${1:-start}; port=${2:-6380}; dir="$PWD/out/$port"
case "$cmd" in
  start)
    redis-cli -h 127.0.0.1 -p "$port" ping >/dev/null 2>&1 && { echo "Redis runs on 127.0.0.1:$port"; exit 0; }
    command -v redis-server >/dev/null || { echo "redis-server is missing (apt-get install redis-server)"; exit 1; }
    mkdir -p "$dir"
    redis-server --bind 127.0.0.1 --port "$port" --save '' --appendonly no --dir "$dir" --daemonize yes \
      --pidfile "$dir/redis.pid" --logfile "$dir/redis.log" || exit 1
    for i in $(seq 1 50); do redis-cli -h 127.0.0.1 -p "$port" ping >/dev/null 2>&1 && { echo "Redis runs on 127.0.0.1:$port"; exit 0; }; sleep 0.1; done
    echo "Redis did not start (see $dir/redis.log)"; exit 1 ;;
  stop)
    [ -f "$dir/redis.pid" ] && kill "$(cat "$dir/redis.pid")" 2>/dev/null; rm -f "$dir/redis.pid"; echo "Redis on $port stopped" ;;
  *) echo "usage: $0 start|stop [PORT]"; exit 2 ;;
esac
