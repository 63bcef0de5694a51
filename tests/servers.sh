#!/usr/bin/env bash
# Starts and stops, by pid, the loopback servers that the tests use, from the configs in tests/servers/.
#   tests/servers.sh start | stop | test    (test: start, run every test, stop)
set -u
here=$(cd "$(dirname "$0")" && pwd)
conf=$here/servers
run=${BRIDERIX_SERVERS:-/tmp/briderix-servers}

render() { sed "s#@RUN@#$run#g" "$conf/$1" > "$run/$1"; }

background() { # name command...: starts a foreground server in the background, keeps its pid
	local name=$1; shift
	"$@" </dev/null >"$run/$name.out" 2>&1 &
	echo $! > "$run/$name.pid"
}

wait_port() {
	for _ in $(seq 100); do
		(exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
		sleep 0.1
	done
	echo "servers: nothing listens on port $1" >&2; return 1
}

start() {
	stop
	mkdir -p "$run"
	id proxyuser >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin proxyuser
	echo proxyuser:proxysecret | chpasswd
	render danted.conf; render danted-login.conf; render tinyproxy.conf; render tinyproxy-auth.conf
	touch "$run/tinyproxy.log" "$run/tinyproxy-auth.log"; chown nobody "$run"/tinyproxy*.log
	background danted danted -f "$run/danted.conf"
	background danted-login danted -f "$run/danted-login.conf"
	background tinyproxy tinyproxy -d -c "$run/tinyproxy.conf"
	background tinyproxy-auth tinyproxy -d -c "$run/tinyproxy-auth.conf"
	for port in 10801 10802 18888 18889; do wait_port $port || return 1; done
}

stop() {
	[ -d "$run" ] || return 0
	for pidfile in "$run"/*.pid; do
		[ -e "$pidfile" ] || continue
		kill "$(cat "$pidfile")" 2>/dev/null
		rm -f "$pidfile"
	done
}

case "${1:-}" in
	start) start ;;
	stop) stop ;;
	test)
		start || { stop; exit 1; }
		trap stop EXIT
		env -u DISPLAY dotnet test "$here/Briderix.Mail.Tests" ;;
	*) echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
