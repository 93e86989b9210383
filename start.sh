#!/usr/bin/env bash
# Starts the SQL Server stand-in and the IIS stand-in on 127.0.0.1, then the client; stops both servers when
# the client ends.
#   ./start.sh            build, start the two servers and the client
#   ./start.sh --servers  build, start the two servers only and keep them up until Ctrl+C
# The ports come from the client's settings (SmartBudget.exe.config: the port of AppServer's URL and the port
# after the comma in SqlServer); SQL_PORT and WEB_PORT override them; 1433 and 8080 when neither is given.
set -euo pipefail
cd "$(dirname "$0")"
if ! build=$(dotnet build SmartBudget.sln -c Debug -nologo -v q 2>&1); then echo "$build"; exit 1; fi
client=003_VALSANOWebSmartBudget/bin/Debug/net48/SmartBudget.exe
setting() { sed -n "s/.*key=\"$1\" *value=\"\([^\"]*\)\".*/\1/p" "$client.config" 2>/dev/null | head -1; }
web_port=${WEB_PORT:-$(setting AppServer | sed -n 's#^[a-z]*://[^/:]*:\([0-9]*\).*#\1#p')}
sql_port=${SQL_PORT:-$(setting SqlServer | sed -n 's/.*,[ ]*\([0-9]*\)$/\1/p')}
web_port=${web_port:-8080}
sql_port=${sql_port:-1433}
export MONO_IOMAP=all
# the Windows temp folder (%temp%): the list's Excel export writes its workbook there
export temp="${temp:-${TMPDIR:-/tmp}}"

pids=()
stop() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; wait || true; }
trap stop EXIT
trap 'exit 130' INT TERM
wait_port() {
    while kill -0 "$2" 2>/dev/null; do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "the server for 127.0.0.1:$1 has stopped" >&2
    return 1
}

mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe "$sql_port" & pids+=($!)
mono stubs/WebHost/bin/Debug/net48/WebHost.exe "$web_port" 001_VALSANOWebSmartBudgetServices/bin & pids+=($!)
wait_port "$sql_port" "${pids[0]}"
wait_port "$web_port" "${pids[1]}"
echo "SQL Server: 127.0.0.1,$sql_port  web service: http://127.0.0.1:$web_port/KSSmartService.asmx"

if [ "${1:-}" = "--servers" ]; then
    echo "Ctrl+C stops the servers"
    wait
elif [ -n "${DISPLAY:-}" ]; then
    mono "$client"
else
    xvfb-run -a mono "$client"
fi
