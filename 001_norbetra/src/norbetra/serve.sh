#!/usr/bin/env bash
# Builds the web test harness and serves it on 127.0.0.1 with fastcgi-mono-server4 behind nginx,
# in the foreground, until it is stopped (Ctrl-C); both servers are stopped with it.
# HARNESS_PORT sets the port of the harness (default 8080), HARNESS_FASTCGI_PORT the one
# between nginx and Mono (default 9000).
set -e
export PATH="$PATH:/usr/sbin"
here=$(cd "$(dirname "$0")" && pwd)
root="$here/sysaren/app/wurfl/testharness1"
port=${HARNESS_PORT:-8080}
fastcgi_port=${HARNESS_FASTCGI_PORT:-9000}
dotnet build "$here/norbetra.csproj" -nologo -v q
tmp=$(mktemp -d)
chmod 755 "$tmp"
sed -e "s|@PORT@|$port|" -e "s|@FASTCGI_PORT@|$fastcgi_port|" -e "s|@ROOT@|$root|" "$here/nginx.conf" > "$tmp/nginx.conf"
trap 'kill $nginx_pid $mono_pid 2>/dev/null; wait; rm -rf "$tmp"' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$fastcgi_port &
mono_pid=$!
nginx -e "$tmp/error.log" -p "$tmp" -c "$tmp/nginx.conf" &
nginx_pid=$!
echo "Harness: http://127.0.0.1:$port/Default.aspx"
wait
