#!/bin/bash
# ./run.sh test   builds and runs the tests
# ./run.sh start  builds and runs the service in the foreground (Ctrl-C stops it)
# Each installs what is missing, starts PostgreSQL and the SMTP server, and creates the database.
set -e
cd "$(dirname "$0")"
MAIL_DIR=/tmp/ontime-mail

missing=$(for p in mono-complete python3-aiosmtpd postgresql; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

wait_for() { for i in $(seq 60); do "$@" && return; sleep 1; done; echo "timed out waiting for $1" >&2; exit 1; }
if ! pg_isready -q -h 127.0.0.1; then
    # a server that was killed leaves its lock files behind, and a new process may hold their pid
    rm -f /var/run/postgresql/.s.PGSQL.5432.lock /var/lib/postgresql/15/main/postmaster.pid
    pg_ctlcluster 15 main start
fi
wait_for pg_isready -q -h 127.0.0.1
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'ontime'")" = 1 ] || psql_admin "CREATE USER ontime PASSWORD 'ontime'"
if [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'ontime'")" != 1 ]; then
    psql_admin "CREATE DATABASE ontime OWNER ontime"
    PGPASSWORD=ontime psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U ontime -d ontime -f db/schema.sql
fi

smtp_up() { (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; }
if ! smtp_up; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox $MAIL_DIR >/tmp/ontime-smtp.log 2>&1 &
    wait_for smtp_up
fi

case "$1" in
    test)
        dotnet test tests ;;
    start)
        dotnet build src
        exec mono-service --no-daemon src/bin/Debug/net48/Telrino.OnTime.Services.exe ;;
    *)
        echo "usage: ./run.sh test|start"; exit 2 ;;
esac
