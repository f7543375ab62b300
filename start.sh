#!/usr/bin/env bash
# Builds the service, starts the stand-ins from stubs/ (SQL Server, the directory) and the host
# (fastcgi-mono-server4 behind nginx, both on 127.0.0.1), prints the service's address and, on exit,
# stops what it started by PID.
#   ./start.sh                  serve until Ctrl-C
#   ./start.sh COMMAND [ARG...] run the command once all is up, stop, and exit with its status
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
run=$root/.run
SQL_PORT=${SQL_PORT:-14330}     # the port in src/Web.config's MyDB
HTTP_PORT=${HTTP_PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
mkdir -p "$run"

pids=()
stop() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    for pid in "${pids[@]}"; do while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done; done
}
trap stop EXIT
trap 'exit 130' INT TERM

wait_for() {  # wait_for WHAT TEST...: until the test passes, for a minute at the most
    local what=$1; shift
    for _ in $(seq 300); do "$@" >/dev/null 2>&1 && return 0; sleep 0.2; done
    echo "$what did not start; see $run" >&2
    return 1
}
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1"); }

dotnet build src -nologo -v quiet

# SQL Server stand-in, its database made from the service's schema on first start
python3 stubs/sqlserver/tds_standin.py "$SQL_PORT" "$run/standin.db" src/App_Data/schema.sql >"$run/sqlserver.log" 2>&1 &
pids+=($!)
wait_for "The SQL Server stand-in" port_open "$SQL_PORT"

# Active Directory stand-in: slapd on 127.0.0.1:389, where DirectoryEntry looks when given no path
rm -rf "$run/ldap" && mkdir -p "$run/ldap"
slapadd -q -f stubs/ldap/slapd.conf -l stubs/ldap/directory.ldif
slapd -f stubs/ldap/slapd.conf -h ldap://127.0.0.1:389/
wait_for "slapd" test -s "$run/ldap/slapd.pid"
pids+=("$(cat "$run/ldap/slapd.pid")")
wait_for "slapd" port_open 389

# The host: fastcgi-mono-server4 (run as mono's own process) behind nginx
mono /usr/lib/mono/4.5/fastcgi-mono-server4.exe /applications=/:"$root/src/" /socket=tcp:127.0.0.1:"$FCGI_PORT" \
    >"$run/fastcgi.log" 2>&1 &
pids+=($!)
mkdir -p "$run/nginx"
cat >"$run/nginx.conf" <<EOF
worker_processes 1;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
    access_log $run/nginx/access.log;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    proxy_temp_path $run/nginx/proxy;
    uwsgi_temp_path $run/nginx/uwsgi;
    scgi_temp_path $run/nginx/scgi;
    server {
        listen 127.0.0.1:$HTTP_PORT;
        root $root/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
EOF
nginx -c "$run/nginx.conf" -p "$run/nginx" -g 'daemon off;' &
pids+=($!)

url=http://127.0.0.1:$HTTP_PORT/MyEvviriaSign.asmx
wait_for "The web service" curl -sf -o /dev/null "$url"
echo "Service: $url"

if [ $# -gt 0 ]; then
    status=0
    SERVICE_URL=$url "$@" || status=$?
    exit $status
fi
echo "Ctrl-C stops it."
wait
