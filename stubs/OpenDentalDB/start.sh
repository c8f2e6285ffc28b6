#!/usr/bin/env bash
# Starts the OpenDental practice database's stand-in: MariaDB on 127.0.0.1:3306 (data in
# $OPENDENTALDB_DATA, default /tmp/opendentaldb) with the database opendental loaded from schema.sql
# (user opendental, no password).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${OPENDENTALDB_DATA:-/tmp/opendentaldb}
sock=/tmp/opendentaldb.sock
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --datadir="$data" --user="$(id -un)" --auth-root-authentication-method=socket >/dev/null 2>&1
fi
if ! mariadb-admin --socket="$sock" ping >/dev/null 2>&1; then
  (mariadbd --datadir="$data" --socket="$sock" --port=3306 --bind-address=127.0.0.1 --user="$(id -un)" \
     --pid-file="$data/mariadb.pid" --log-error="$data/error.log" >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
mariadb --socket="$sock" -e "CREATE DATABASE IF NOT EXISTS opendental; CREATE USER IF NOT EXISTS 'opendental'@'127.0.0.1'; GRANT ALL ON opendental.* TO 'opendental'@'127.0.0.1';"
mariadb --socket="$sock" opendental < "$here/schema.sql"
echo "OpenDental stand-in on 127.0.0.1:3306, database opendental"
