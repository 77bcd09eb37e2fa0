#!/bin/sh
# Builds 010_DraroTra and serves it on 127.0.0.1 with Debian's mono-fastcgi-server4 behind nginx-light.
# Usage: 010_DraroTra/run-site.sh [start|stop]
#   PORT (8080) is nginx's port, FCGI_PORT (9000) the FastCGI server's; RUN (/var/tmp/drarotra) holds
#   DataDir, InstDir, the logs, the pid files and the served site: a linked copy of SITE whose Web.config
#   names RUN's folders instead of /var/tmp/drarotra and PORT as ServerUrlForTpm, so runs with their own RUN
#   and ports don't clash.
#   SITE (010_DraroTra/src) and NOBUILD=1 serve another, already built site.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SITE=$(cd "${SITE:-$HERE/src}" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
RUN=${RUN:-/var/tmp/drarotra}

stop() {
    for name in nginx fastcgi; do
        if [ -f "$RUN/$name.pid" ]; then
            pid=$(cat "$RUN/$name.pid")
            kill "$pid" 2>/dev/null || true
            # wait until its port is free for the next start
            i=0; while kill -0 "$pid" 2>/dev/null && [ $i -lt 50 ]; do sleep 0.2; i=$((i + 1)); done
            rm -f "$RUN/$name.pid"
        fi
    done
}

if [ "$1" = "stop" ]; then
    stop
    exit 0
fi

if [ -z "$NOBUILD" ]; then
    dotnet build "$HERE/DraroTra.csproj" -v q -clp:NoSummary
fi
stop
mkdir -p "$RUN/DataDir" "$RUN/InstDir" "$RUN/nginx"
RUN=$(cd "$RUN" && pwd)
rm -rf "$RUN/site"
cp -rs "$SITE" "$RUN/site"
# no C# sources in the served copy: a folder of them (src/Models) would shadow the route of the same name
find "$RUN/site" -name "*.cs" -delete
find "$RUN/site" -type d -empty -delete
rm "$RUN/site/Web.config"
sed -e "s#/var/tmp/drarotra/#$RUN/#g" -e "s#http://127.0.0.1:8080/#http://127.0.0.1:$PORT/#" "$SITE/Web.config" > "$RUN/site/Web.config"

cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx/body;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    proxy_temp_path $RUN/nginx/proxy;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    scgi_temp_path $RUN/nginx/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $RUN/site;
        client_max_body_size 0;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

cd "$RUN"
fastcgi-mono-server4 /applications=/:"$RUN/site" /socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"

# the first request starts the application (Application_Start, OWIN start-up, page compilation)
i=0
while code=$(curl -s -o /dev/null -w "%{http_code}" "http://127.0.0.1:$PORT/"); [ "$code" = 000 ] || [ "$code" = 502 ]; do
    i=$((i + 1))
    if [ $i -ge 60 ]; then
        echo "site did not answer; see $RUN/fastcgi.log and $RUN/nginx-error.log" >&2
        exit 1
    fi
    sleep 1
done
echo "serving $SITE (as $RUN/site) on http://127.0.0.1:$PORT/ (logs in $RUN)"
