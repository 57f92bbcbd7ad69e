#!/usr/bin/env bash
# ./run.sh start [sql files...]  builds, then serves the API on http://localhost:8080 until Ctrl-C: the SQL Server
#                                stand-in (a fresh database, the schema, then the given files), fastcgi-mono-server4, nginx.
# ./run.sh test                  builds, starts the same, runs the tests in tests/, then stops.
set -euo pipefail
mode=${1:-start}
shift || true
files=()
for file in "$@"; do files+=("$(realpath "$file")"); done
cd "$(dirname "$0")"
root=$PWD
work=$(mktemp -d)
pids=()
stop() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    rm -rf "$work"
}
trap stop EXIT
trap 'exit 130' INT TERM

dotnet build -nologo -v q src/BaseProjectAPI
dotnet build -nologo -v q stubs/SqlServer

# The port is the one in Web.config's AuthFilterServer.
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 11433 "$work/AuthFilter.db" src/BaseProjectAPI/App_Data/AuthFilter.sql "${files[@]}" &
pids+=($!)
fastcgi-mono-server4 --applications="/:$root/src/BaseProjectAPI,/BaseProjectAPI:$root/src/BaseProjectAPI" \
    --socket=tcp:127.0.0.1:9080 &
pids+=($!)
cat > "$work/nginx.conf" <<CONF
daemon off;
pid $work/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    server {
        listen 8080;
        location / {
            root $root/src/BaseProjectAPI;
            fastcgi_pass 127.0.0.1:9080;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nginx -c "$work/nginx.conf" &
pids+=($!)

# The first request starts the application.
for i in $(seq 120); do
    case $(curl -s -o /dev/null -w '%{http_code}' http://localhost:8080/) in 000|502) sleep 1 ;; *) break ;; esac
done
echo "Serving http://localhost:8080"

if [ "$mode" = test ]; then
    dotnet test tests
else
    wait -n
fi
