#!/bin/bash
# Starts the tenant database (tools/db/db.sh) and Redis (tools/redis/redis.sh), builds the web application and the
# tests, runs the tests under Mono and ends with "N passed, N failed".
cd "$(dirname "$0")/.."
tools/db/db.sh start "${TENANT_DB_PORT:-55433}" || { echo "0 passed, 1 failed"; exit 1; }
tools/redis/redis.sh start || { echo "0 passed, 1 failed"; exit 1; }
if ! dotnet build tests/SaaS.Tests/SaaS.Tests.csproj -nologo -v q -clp:NoSummary; then
  echo "0 passed, 1 failed"; exit 1
fi
out=$(dotnet test tests/SaaS.Tests/SaaS.Tests.csproj --no-build --blame-hang-timeout 300s --blame-hang-dump-type none 2>&1); rc=$?
echo "$out" | grep -vE '^\s*$' | tail -40
echo "$out" | sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\), Skipped: *\([0-9]*\),.*/\2 \1 \3/p' |
  awk '{p+=$1; f+=$2; s+=$3} END {printf "%d passed, %d failed, %d skipped\n", p, f, s}'
exit $rc
