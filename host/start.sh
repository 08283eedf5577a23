#!/usr/bin/env bash
# The one start command: builds the service and the SQL Server stand-in, makes the key pair when it
# is missing, then starts the stand-in, fastcgi-mono-server4 and nginx, all on 127.0.0.1, and
# prints the service's URL. Ctrl-C (or TERM) stops all three.
# The stand-in keeps its databases in $SQL_DATA (default: data/ in the repository).
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
data=${SQL_DATA:-$root/data}
keys=$root/src/XMLFile
dotnet build "$root/src/AttendanceHandler.csproj" -nologo -v q >&2
bash "$root/stubs/sqlserver/build.sh" >&2
if [ ! -f "$keys/rprk.dll" ]; then
  csharp -r:"$root/src/bin/AttendanceHandlerService.dll" -e "var e = new AttendanceHandlerService.encryptor();
    e.CreateAsmKeys(\"AttendanceHandler\"); e.ExportPrivateKey(\"$keys/rprk.dll\"); e.ExportPublicKey(\"$keys/rpuk.xml\");"
fi
mkdir -p "$data"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
mono "$root/stubs/sqlserver/bin/SqlServerStandIn.exe" serve "$data" > /tmp/attendance-sqlserver.log 2>&1 & pids+=($!)
until grep -q listening /tmp/attendance-sqlserver.log; do
  kill -0 "${pids[0]}" 2>/dev/null || { cat /tmp/attendance-sqlserver.log >&2; exit 1; }
  sleep 0.2
done
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > /tmp/attendance-fastcgi.log 2>&1 & pids+=($!)
nginx -p "$root/" -c host/nginx.conf & pids+=($!)
echo "http://127.0.0.1:8080/AttendanceHandler.asmx"
wait
