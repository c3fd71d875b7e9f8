#!/usr/bin/env bash
# Starts the program: Azurite, the mail sink, fastcgi-mono-server4 with the site and nginx in front of it on 127.0.0.1,
# then opens the site once, so that its start runs the host's install step (stubs/HostInstall: the account and first user
# of stubs/HostInstall/account.json), and prints the launch address that the install step wrote to run/fastcgi.log.
# Run scripts/setup.sh and build the web project first (the README's commands do both).
set -e
cd "$(dirname "$0")/.."
ROOT=$(pwd)
SITE="$ROOT/Cyvivik.eContracts365.SPWeb"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
mkdir -p run/nginx
bash scripts/services.sh
export MONO_IOMAP=all
# The add-in's address, for the launch token the install step makes (its audience is this host and port).
export APP_URL="http://127.0.0.1:$PORT/"
if ! (exec 3<>/dev/tcp/127.0.0.1/$FCGI_PORT) 2>/dev/null; then
  nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT > run/fastcgi.log 2>&1 &
  for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/$FCGI_PORT) 2>/dev/null && break; sleep 1; done
fi
cat > run/nginx/nginx.conf <<CONF
worker_processes 1;
pid $ROOT/run/nginx/nginx.pid;
error_log $ROOT/run/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $ROOT/run/nginx/access.log;
  client_body_temp_path $ROOT/run/nginx/body;
  fastcgi_temp_path $ROOT/run/nginx/fastcgi;
  proxy_temp_path $ROOT/run/nginx/proxy;
  uwsgi_temp_path $ROOT/run/nginx/uwsgi;
  scgi_temp_path $ROOT/run/nginx/scgi;
  client_max_body_size 100m;
  server {
    listen 127.0.0.1:$PORT;
    root $SITE;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
if [ -f run/nginx/nginx.pid ] && kill -0 "$(cat run/nginx/nginx.pid)" 2>/dev/null; then
  nginx -c "$ROOT/run/nginx/nginx.conf" -s reload
else
  nginx -c "$ROOT/run/nginx/nginx.conf"
fi
exec 3<>/dev/tcp/127.0.0.1/$PORT
printf 'GET /Error/Index?errorMessage=started HTTP/1.0\r\nHost: 127.0.0.1:%s\r\n\r\n' "$PORT" >&3
cat <&3 >/dev/null
exec 3<&-
LAUNCH=$(sed -n 's/^Launch: //p' run/fastcgi.log | tail -1)
echo "eContracts365 is running: open ${LAUNCH:-http://127.0.0.1:$PORT/}"
APIKEY=$(sed -n 's/^API key: //p' run/fastcgi.log | tail -1)
[ -n "$APIKEY" ] && echo "Public API (/api/...): header eContracts-ApiKey: $APIKEY"
