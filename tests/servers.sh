#!/usr/bin/env bash
# Starts and stops, by pid, the loopback servers that the tests use, from the configs in tests/servers/.
#   tests/servers.sh start | stop | test    (test: start, run every test, stop)
set -u
here=$(cd "$(dirname "$0")" && pwd)
conf=$here/servers
export BRIDERIX_SERVERS=${BRIDERIX_SERVERS:-/tmp/briderix-servers}
run=$BRIDERIX_SERVERS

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
	rm -rf "$run"; mkdir -p "$run/postfix" "$run/postfix-queue" "$run/postfix-data"; chown postfix "$run/postfix-data"
	mkdir -p "$run/mail"; chown mail:mail "$run/mail"
	openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
		-keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
	id proxyuser >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin proxyuser
	echo proxyuser:proxysecret | chpasswd
	render danted.conf; render danted-login.conf; render tinyproxy.conf; render tinyproxy-auth.conf
	touch "$run/tinyproxy.log" "$run/tinyproxy-auth.log"; chown nobody "$run"/tinyproxy*.log
	background danted danted -f "$run/danted.conf"
	background danted-login danted -f "$run/danted-login.conf"
	background tinyproxy tinyproxy -d -c "$run/tinyproxy.conf"
	background tinyproxy-auth tinyproxy -d -c "$run/tinyproxy-auth.conf"
	render dovecot.conf; render users; rm -f "$run/dovecot/anvil-auth-penalty"
	background dovecot dovecot -F -c "$run/dovecot.conf"
	for f in main.cf master.cf mailboxes; do render postfix/$f; done
	postfix -c "$run/postfix" start >"$run/postfix.out" 2>&1 || { cat "$run/postfix.out" >&2; return 1; }
	cp "$run/postfix-queue/pid/master.pid" "$run/postfix.pid"
	render dnsmasq.conf
	background dnsmasq dnsmasq --keep-in-foreground --conf-file="$run/dnsmasq.conf"
	for port in 10801 10802 18888 18889 10143 10993 10110 10995 10025 10465; do wait_port $port || return 1; done
}

stop() {
	[ -d "$run" ] || return 0
	for pidfile in "$run"/*.pid; do
		[ -e "$pidfile" ] || continue
		local pid; pid=$(cat "$pidfile")
		kill $pid 2>/dev/null
		for _ in $(seq 100); do kill -0 $pid 2>/dev/null || break; sleep 0.1; done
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
