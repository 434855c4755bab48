#!/bin/bash
# Installs what is missing, starts what is not running (MariaDB, the SQL Server stand-in, the
# event receiver, aiosmtpd), then returns. Data, logs, events and mails go into run/.
set -e
cd "$(dirname "$0")/.."
mkdir -p run

missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || missing="$missing mariadb-server"
[ -x /usr/bin/aiosmtpd ] || missing="$missing python3-aiosmtpd"
if [ -n "$missing" ]; then
	apt-get update -q
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 100); do listening "$1" && return; sleep 0.2; done; echo "nothing listens on port $1" >&2; exit 1; }
start() { listening "$1" && return; log=$2; shift 2; setsid nohup "$@" </dev/null >"run/$log.log" 2>&1 & }

listening 3306 || service mariadb start </dev/null >run/mariadb.log 2>&1
wait_for 3306
mariadb < db/mysql.sql

start 1433 sqlserver python3 stubs/sqlserver.py run/srgprs.sqlite db/sqlserver.sql
start 8080 eventreceiver python3 stubs/eventreceiver.py run/events.txt
start 2525 smtp /usr/bin/aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox run/mail
wait_for 1433
wait_for 8080
wait_for 2525
