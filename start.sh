#!/usr/bin/env bash
# Starts the whole program: the database and the SQL Server stand-in (start-database.sh), the web
# application under fastcgi-mono-server4, and nginx in front of it.
# Settings: WEB_PORT (8080), FASTCGI_PORT (9000), and those of start-database.sh.
set -e
cd "$(dirname "$0")"
web=${WEB_PORT:-8080}
fastcgi=${FASTCGI_PORT:-9000}
./start-database.sh
export MONO_IOMAP=all
if ! (exec 3<> "/dev/tcp/127.0.0.1/$fastcgi") 2> /dev/null; then
	nohup fastcgi-mono-server4 /applications=/:"$PWD/BRABEVIO.FinancialModeler" /socket=tcp:127.0.0.1:"$fastcgi" > /tmp/fastcgi-mono-server.log 2>&1 &
fi
if ! (exec 3<> "/dev/tcp/127.0.0.1/$web") 2> /dev/null; then
	sed -e "s/@WEB_PORT@/$web/; s/@FASTCGI_PORT@/$fastcgi/" nginx.conf > /tmp/brabevio-nginx.conf
	nginx -c /tmp/brabevio-nginx.conf
fi
url="http://127.0.0.1:$web/FinancialModelerService.asmx"
for i in $(seq 60); do
	curl -sf -o /dev/null "$url" && break
	sleep 2
done
curl -sf -o /dev/null "$url"
echo "Web service: $url"
echo "Report page: http://127.0.0.1:$web/Report.aspx"
