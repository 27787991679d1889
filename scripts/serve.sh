#!/usr/bin/env bash
# Builds, starts PostgreSQL with the example's global list and serves the example web form:
# nginx on http://127.0.0.1:8080/ in front of fastcgi-mono-server4, and the workflow server's
# stand-in (stubs/WorkflowServer.cs) on http://127.0.0.1:8081/, which launches the form.
set -euo pipefail
cd "$(dirname "$0")/.."
top=$(pwd)
run=/tmp/dalviviomy-host
# The workflow server keeps its storage in the web app's application data path (Web.config).
storage="$top/example/web/App_Data"
mkdir -p "$run" "$storage"

bash scripts/setup.sh
PGPASSWORD=dalviviomy psql -q -v ON_ERROR_STOP=1 -h localhost -U dalviviomy -d dalviviomy -f example/data.sql
mkdir -p stubs/bin
mcs -nologo -r:System.Data -r:System.Xml stubs/WorkflowServer.cs -out:stubs/bin/WorkflowServer.exe

for pidfile in "$run"/*.pid; do
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
  rm -f "$pidfile"
done
sleep 1

cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log $run/nginx-access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  client_max_body_size 10m;
  server {
    listen 127.0.0.1:8080;
    root $top/example/web;
    index Default.aspx;
    # The storage is never served, as under IIS.
    location ~* ^/app_data/ { return 404; }
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF

MONO_IOMAP=all setsid fastcgi-mono-server4 --applications=/:"$top/example/web" --socket=tcp:127.0.0.1:9000 \
  >"$run/fastcgi.log" 2>&1 < /dev/null & echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"
setsid mono stubs/bin/WorkflowServer.exe http://127.0.0.1:8080/Default.aspx 8081 "$storage" \
  >"$run/stub.log" 2>&1 < /dev/null & echo $! > "$run/stub.pid"

for i in $(seq 120); do
  curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break
  sleep 1
done
curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx
echo "Serving: open http://127.0.0.1:8081/ to launch the example form."
