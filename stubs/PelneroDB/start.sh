#!/usr/bin/env bash
# Starts the c-treeACE stand-in: PostgreSQL on 127.0.0.1:6597 (data in $PELNERODB_DATA, default
# /tmp/pelnerodb) with database PelneroSQL loaded from schema.sql, and registers the ODBC DSN
# "c-treeACE ODBC Driver" (odbc-postgresql) for it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${PELNERODB_DATA:-/tmp/pelnerodb}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { if [ "$(id -u)" -eq 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ ! -f "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  [ "$(id -u)" -eq 0 ] && chown postgres "$data"
  as_pg "$bin/initdb" -D "$data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
if ! as_pg "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  as_pg "$bin/pg_ctl" -D "$data" -o "-h 127.0.0.1 -p 6597 -k /tmp" -l "$data/server.log" -w start >/dev/null
fi
psql() { as_pg "$bin/psql" -h /tmp -p 6597 -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'PelneroSQL'" | grep -q 1 || psql -d postgres -c 'CREATE DATABASE "PelneroSQL"'
psql -d PelneroSQL -f "$here/schema.sql" >/dev/null
odbcinst -i -s -l -f "$here/odbc.ini" >/dev/null
echo "c-treeACE stand-in on 127.0.0.1:6597, DSN \"c-treeACE ODBC Driver\""
