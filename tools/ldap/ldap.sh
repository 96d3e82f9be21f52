#!/bin/bash
# usage: tools/ldap/ldap.sh start|stop|reset [port]
# A private OpenLDAP directory (Debian's slapd and ldap-utils; .ci/run installs them) on 127.0.0.1:PORT (default 3891),
# its configuration and database under tools/ldap/out/PORT, seeded from tools/ldap/users.ldif the first time:
# base dc=example,dc=test, admin cn=admin,dc=example,dc=test / Admin#1234, people under ou=People (Ldap#1234).
# Installs nothing. start: runs it (already running is fine); reset: drops it and makes it again.
# tenant PGPORT: adds the LDAP provider and its user mchen (tools/ldap/tenant.sql) to the tenant database on PGPORT.
here=$(cd "$(dirname "$0")" && pwd)
PORT=${2:-3891}; BASE="$here/out/$PORT"; SLAPD=/usr/sbin/slapd
BASEDN="dc=example,dc=test"; ADMIN="cn=admin,$BASEDN"; ADMINPW='Admin#1234'
running() { [ -f "$BASE/slapd.pid" ] && kill -0 "$(cat "$BASE/slapd.pid" 2>/dev/null)" 2>/dev/null; }
start() {
  [ -x "$SLAPD" ] || { echo "slapd is not installed (apt-get install slapd ldap-utils)"; return 1; }
  if [ ! -f "$BASE/slapd.conf" ]; then
    mkdir -p "$BASE/db"
    cat >"$BASE/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
pidfile $BASE/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
maxsize 104857600
suffix "$BASEDN"
rootdn "$ADMIN"
rootpw $(/usr/sbin/slappasswd -s "$ADMINPW")
directory $BASE/db
access to attrs=userPassword by self write by anonymous auth by * none
access to * by * read
CONF
  fi
  if ! running; then
    "$SLAPD" -f "$BASE/slapd.conf" -h "ldap://127.0.0.1:$PORT/" >"$BASE/slapd.log" 2>&1 || { cat "$BASE/slapd.log"; return 1; }
    for _ in $(seq 50); do running && ldapsearch -x -H "ldap://127.0.0.1:$PORT" -b "" -s base >/dev/null 2>&1 && break; sleep 0.2; done
  fi
  if [ ! -f "$BASE/loaded" ]; then
    ldapadd -x -H "ldap://127.0.0.1:$PORT" -D "$ADMIN" -w "$ADMINPW" -f "$here/users.ldif" >"$BASE/load.log" 2>&1 ||
      { cat "$BASE/load.log"; return 1; }
    touch "$BASE/loaded"
  fi
  echo "slapd runs on 127.0.0.1:$PORT (base $BASEDN)"
}
stop() {
  if running; then
    kill "$(cat "$BASE/slapd.pid")"
    for _ in $(seq 50); do running || break; sleep 0.2; done
    echo "slapd stopped"
  fi
  return 0
}
case "$1" in
start) start ;;
stop) stop ;;
reset) stop; rm -rf "${BASE:?}"; start ;;
tenant) /usr/lib/postgresql/15/bin/psql -X -q -h 127.0.0.1 -p "${2:-55433}" -U postgres -d tenant -v ON_ERROR_STOP=1 -f "$here/tenant.sql" &&
  echo "tenant database on ${2:-55433}: LDAP provider 'Example LDAP' and user mchen" ;;
*) echo "usage: $0 start|stop|reset [port] | tenant [pgport]"; exit 2 ;;
esac
