#!/usr/bin/env bash
# Builds the service, lays out the site in .run/site, starts MariaDB (schema and seed loaded
# anew), the SMS provider stand-in, fastcgi-mono-server4 and nginx, all on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT="$PWD"; RUN="$ROOT/.run"; SITE="$RUN/site"
mkdir -p "$RUN"
exec 9>"$RUN/test.lock"
flock 9
dotnet build MessageApi.csproj -nologo -v q 9>&-
bash scripts/db.sh stubs/seed.sql
bash scripts/provider.sh
rm -rf "$SITE"; mkdir -p "$SITE/bin" "$RUN/nginx"
cp web/web.config web/sms.svc "$SITE/"; cp -r web/templates "$SITE/" 2>/dev/null || true
cp bin/Debug/*.dll "$SITE/bin/"
exec 9>&-
pkill -f "fastcgi-mono-server4.*$SITE" 2>/dev/null || true
[ -f "$RUN/nginx/nginx.pid" ] && kill "$(cat "$RUN/nginx/nginx.pid")" 2>/dev/null || true
(cd "$SITE" && MONO_IOMAP=all exec nohup fastcgi-mono-server4 /applications=/:"$SITE"/ /socket=tcp:127.0.0.1:9000 \
  /loglevels=Standard /logfile="$RUN/fastcgi.log") >"$RUN/fastcgi.out" 2>&1 &
sed "s|@RUN@|$RUN|g; s|@SITE@|$SITE|g" web/nginx.conf >"$RUN/nginx/nginx.conf"
nohup nginx -c "$RUN/nginx/nginx.conf" >"$RUN/nginx/out.log" 2>&1 &
# nginx answers 502 until fastcgi-mono-server4 has loaded the service.
for _ in $(seq 60); do case "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/sms/variables)" in 000|5??) sleep 1 ;; *) break ;; esac; done
echo "Message API: http://127.0.0.1:8080/sms/"
