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

pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h 127.0.0.1; do sleep 1; done
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'ontime'")" = 1 ] || psql_admin "CREATE USER ontime PASSWORD 'ontime'"
if [ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'ontime'")" != 1 ]; then
    psql_admin "CREATE DATABASE ontime OWNER ontime"
    PGPASSWORD=ontime psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U ontime -d ontime -f db/schema.sql
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox $MAIL_DIR >/tmp/ontime-smtp.log 2>&1 &
    until (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; do sleep 1; done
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
