#!/usr/bin/env bash
# Builds and starts the site: fastcgi-mono-server4 behind nginx on 127.0.0.1.
# Usage: ./start.sh [port]   (or PORT=...; default 5080). The FastCGI server listens on port+1000.
# Environment: SITE_DIR (site root, default src/ beside this script), SKIP_BUILD=1 to use the existing build,
# STANDIN_PORT (port of the stand-in server, stubs/StandIn, that serves /manage/).
set -euo pipefail

ROOT="$(cd "$(dirname "$0")" && pwd)"
PORT="${1:-${PORT:-5080}}"
FCGI_PORT=$((PORT + 1000))
SITE_DIR="$(cd "${SITE_DIR:-$ROOT/src}" && pwd)"

if [ "${SKIP_BUILD:-0}" != "1" ]; then
    dotnet build "$ROOT/src/IdentityProvider.csproj" -c Debug
fi

# --- App_Data preparation (adjust here) ---------------------------------------------------------
# Without a configuration file every request goes to the setup redirect. When the site ships
# App_Data/create-config.sh, it writes the configuration file (and names the database) on first start.
APP_DATA="$SITE_DIR/App_Data"
if [ ! -f "$APP_DATA/Configuration.xml" ] && [ -f "$APP_DATA/create-config.sh" ]; then
    sh "$APP_DATA/create-config.sh" "$APP_DATA" "http://127.0.0.1:$PORT"
fi
# -------------------------------------------------------------------------------------------------

RUN_DIR="$(mktemp -d "${TMPDIR:-/tmp}/idp-run.XXXXXX")"
# The tenant management site (Web.config TenantManagementUrl "/manage"): the stand-in server when STANDIN_PORT is set.
MANAGE=""
[ -n "${STANDIN_PORT:-}" ] && MANAGE="location /manage/ { proxy_pass http://127.0.0.1:$STANDIN_PORT/; }"
cat > "$RUN_DIR/nginx.conf" <<EOF
daemon off;
worker_processes 1;
pid $RUN_DIR/nginx.pid;
error_log $RUN_DIR/error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_body_temp_path $RUN_DIR/client_body;
    fastcgi_temp_path $RUN_DIR/fastcgi;
    proxy_temp_path $RUN_DIR/proxy;
    scgi_temp_path $RUN_DIR/scgi;
    uwsgi_temp_path $RUN_DIR/uwsgi;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$PORT;
        $MANAGE
        location / {
            root $SITE_DIR;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
EOF

FCGI_PID=""
NGINX_PID=""
stop() {
    trap - INT TERM EXIT
    [ -n "$NGINX_PID" ] && kill "$NGINX_PID" 2>/dev/null || true
    [ -n "$FCGI_PID" ] && kill "$FCGI_PID" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$RUN_DIR"
}
trap 'stop; exit 130' INT
trap 'stop; exit 143' TERM
trap stop EXIT

MONO_IOMAP=all fastcgi-mono-server4 "/applications=/:$SITE_DIR" "/socket=tcp:127.0.0.1:$FCGI_PORT" &
FCGI_PID=$!
nginx -e "$RUN_DIR/error.log" -p "$RUN_DIR" -c "$RUN_DIR/nginx.conf" &
NGINX_PID=$!

# Ready when the site answers (the first request compiles and starts the application).
ready=""
for _ in $(seq 1 300); do
    kill -0 "$FCGI_PID" 2>/dev/null || { echo "fastcgi-mono-server4 exited" >&2; exit 1; }
    kill -0 "$NGINX_PID" 2>/dev/null || { echo "nginx exited: $(cat "$RUN_DIR/error.log" 2>/dev/null)" >&2; exit 1; }
    code="$(curl -s -o /dev/null -w '%{http_code}' --max-time 60 "http://127.0.0.1:$PORT/" || true)"
    if [ -n "$code" ] && [ "$code" != "000" ] && [ "$code" != "502" ]; then
        echo "Site ready: http://127.0.0.1:$PORT/"
        ready=1
        break
    fi
    sleep 1
done
[ -n "$ready" ] || echo "Site not answering yet at http://127.0.0.1:$PORT/" >&2

wait -n "$FCGI_PID" "$NGINX_PID" || true
