#!/usr/bin/env bash
# Loads the Eaglesoft practice database's stand-in into the MariaDB server of stubs/OpenDentalDB (started
# there, on 127.0.0.1:3306): database eaglesoft, user eaglesoft with password eaglesoft-password, which
# stubs/SQLAnywhere reaches for an Eaglesoft office (DbName=eaglesoft).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
sock=/tmp/opendentaldb.sock
mariadb --socket="$sock" -e "CREATE DATABASE IF NOT EXISTS eaglesoft; CREATE USER IF NOT EXISTS 'eaglesoft'@'127.0.0.1' IDENTIFIED BY 'eaglesoft-password'; GRANT ALL ON eaglesoft.* TO 'eaglesoft'@'127.0.0.1'; GRANT SELECT ON opendental.* TO 'eaglesoft'@'127.0.0.1';"
mariadb --socket="$sock" eaglesoft < "$here/schema.sql"
echo "Eaglesoft stand-in: database eaglesoft on 127.0.0.1:3306"
