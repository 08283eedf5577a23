#!/usr/bin/env bash
# The test command: builds the service, the SQL Server stand-in and the tests, makes the account
# master and an account template database in a fresh data folder, starts the service
# (host/start.sh), runs the tests under Mono with xunit.console and stops the service.
# Its last line is "N passed, N failed".
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
export REPO_ROOT=$root SQL_DATA=$(mktemp -d)
dotnet build "$root/tests/AttendanceHandler.Tests/AttendanceHandler.Tests.csproj" -nologo -v q
bash "$root/stubs/sqlserver/build.sh"
stand=$root/stubs/sqlserver/bin/SqlServerStandIn.exe
mono "$stand" run "$SQL_DATA" WMSAccountMaster "$root/Database/AccountMaster.sql"
mono "$stand" run "$SQL_DATA" WMS_Template "$root/Database/Account.sql"
"$root/host/start.sh" > /tmp/attendance-start.log 2>&1 &
service=$!
trap 'kill $service; wait $service' EXIT
for i in $(seq 120); do
  curl -sf -o /dev/null "http://127.0.0.1:8080/AttendanceHandler.asmx?WSDL" && break
  kill -0 $service 2>/dev/null || { cat /tmp/attendance-start.log; exit 1; }
  sleep 1
done
cd "$root/tests/AttendanceHandler.Tests/bin/Debug/net48"
packages=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" AttendanceHandler.Tests.dll -noshadow | tee /tmp/attendance-tests.log || true
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/attendance-tests.log | tail -1)
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
read -r total errors failed skipped <<< "$(echo "$summary" | tr -cd '0-9 ' | tr -s ' ')"
echo "$(( total - errors - failed - skipped )) passed, $(( failed + errors )) failed"
[ $(( failed + errors )) = 0 ]
