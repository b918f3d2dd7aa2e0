#!/bin/bash
# Starts the change notice site and what it needs: the database (001_valtaLio/sql/start-db.sh),
# a build when the site or the engine service is missing or older than the sources, the engine
# service, fastcgi-mono-server4 (127.0.0.1:sitePort+1000) and nginx on 127.0.0.1:sitePort,
# sitePort being the appSetting in src/Web.config. Pid files, logs and nginx.conf go to .run/.
# Run it again at any time: what is already up is left running.
#   bash 003_ChangeNoticeTracking/start-site.sh        start, then print the address to open
#   bash 003_ChangeNoticeTracking/start-site.sh stop   stop nginx, fastcgi and the engine (not the database)
set -e
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
SITE="$ROOT/003_ChangeNoticeTracking/src"
ENGINE="$ROOT/001_valtaLio/service/bin/Debug/net48"
RUN="$ROOT/.run"
PORT="$(grep -o 'key="sitePort" value="[0-9]*"' "$SITE/Web.config" | grep -o '[0-9]*"$' | tr -d '"')"
FCGI_PORT=$((PORT + 1000))
mkdir -p "$RUN"

alive() {  # alive NAME: the process in .run/NAME.pid runs (a zombie does not count)
    local pid
    pid="$(cat "$RUN/$1.pid" 2>/dev/null)" || return 1
    [ -n "$pid" ] && ps -o stat= -p "$pid" | grep -qv '^Z'
}
stop() {
    local name
    for name in "$@"; do
        if alive "$name"; then kill "$(cat "$RUN/$name.pid")"; fi
        rm -f "$RUN/$name.pid"
    done
}

if [ "$1" = "stop" ]; then
    stop nginx fastcgi engine
    echo "Change notice site stopped."
    exit 0
fi

bash "$ROOT/001_valtaLio/sql/start-db.sh"

DLL="$SITE/bin/ChangeNoticeTracking.dll"
if [ ! -f "$DLL" ] || [ ! -f "$ENGINE/welraLia.engineService.exe" ] || [ -n "$(find "$ROOT"/00* "$ROOT/stubs" \
        \( -name bin -o -name obj \) -prune -o \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL" -print -quit)" ]; then
    dotnet build "$ROOT/001_valtaLio/service/welraLia.engineService.csproj"
    dotnet build "$ROOT/003_ChangeNoticeTracking/ChangeNoticeTracking.csproj"
    touch "$DLL"  # an up-to-date build leaves it older than the sources
    stop engine fastcgi  # restarted below on the new build
fi

# Each starts without the step settings that deDesign.getConfigurationXML caches for an hour
# in the parent folder of its assemblies, so steps seeded since then are seen.
if ! alive engine; then
    rm -f "$ENGINE/../welraLiaSettings.xml"
    setsid mono "$ENGINE/welraLia.engineService.exe" >> "$RUN/engine.log" 2>&1 < /dev/null &
    echo $! > "$RUN/engine.pid"
fi

if ! alive fastcgi; then
    rm -f "$SITE/welraLiaSettings.xml"
    setsid fastcgi-mono-server4 /applications=/:"$SITE"/ /socket=tcp:127.0.0.1:$FCGI_PORT \
        >> "$RUN/fastcgi.log" 2>&1 < /dev/null &
    echo $! > "$RUN/fastcgi.pid"
fi

if ! alive nginx; then
    mkdir -p "$RUN/nginx"
    cat > "$RUN/nginx.conf" <<EOF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx/client_body;
    proxy_temp_path $RUN/nginx/proxy;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    scgi_temp_path $RUN/nginx/scgi;
    server {
        listen 127.0.0.1:$PORT;
        location / {
            root $SITE; index Default.aspx; fastcgi_index Default.aspx;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
EOF
    nginx -c "$RUN/nginx.conf"
fi

# The first request compiles the pages; wait for the list page to answer.
answers() { [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/Default.aspx")" = 200 ]; }
for _ in $(seq 1 120); do
    answers && break
    sleep 1
done
if ! answers; then
    echo "start-site.sh: http://127.0.0.1:$PORT/Default.aspx does not answer; see $RUN/fastcgi.log and $RUN/nginx-error.log" >&2
    exit 1
fi
echo "Change notice site: open http://127.0.0.1:$PORT/ (logs in $RUN)"
