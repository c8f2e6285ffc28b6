#!/usr/bin/env bash
# Loads the PracticeWorks practice database's stand-in into the PostgreSQL server of stubs/PelneroDB (started
# there, on 127.0.0.1:6597) as database PWDATA, and registers the ODBC driver name PracticeWorks connects with,
# "Pervasive ODBC Client Interface", as odbc-postgresql. That driver takes the port, database and login from
# the settings PGPORT=6597 PGDATABASE=PWDATA PGUSER=ddpuser PGPASSWORD=YOUR_DB_PASSWORD (environment).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { if [ "$(id -u)" -eq 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
psql() { as_pg "$bin/psql" -h /tmp -p 6597 -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'PWDATA'" | grep -q 1 || psql -d postgres -c 'CREATE DATABASE "PWDATA"'
psql -d PWDATA -f "$here/schema.sql" >/dev/null
printf '[Pervasive ODBC Client Interface]\nDescription=Stand-in for the Pervasive client (odbc-postgresql, stubs/PracticeWorksDB)\nDriver=/usr/lib/x86_64-linux-gnu/odbc/psqlodbcw.so\n' > /tmp/pervasive-odbcinst.ini
odbcinst -i -d -r < /tmp/pervasive-odbcinst.ini >/dev/null 2>&1 || odbcinst -i -d -f /tmp/pervasive-odbcinst.ini >/dev/null
echo "PracticeWorks stand-in: database PWDATA on 127.0.0.1:6597, driver \"Pervasive ODBC Client Interface\""
