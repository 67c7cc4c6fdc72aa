#!/usr/bin/env bash
# Creates the database and the user that config.ini names ([MYSQL] database, user, password) in a running
# MariaDB and loads schema.sql into it. Run it as a MariaDB administrator (root on Debian).
# Usage: setup.sh [CONFIG_INI]    (default: ExperimentUpdater/src/config.ini)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
ini=${1:-$here/../../ExperimentUpdater/src/config.ini}
key() { sed -n "/^\[MYSQL\]/,/^\[/s/^$1=//p" "$ini" | tr -d '\r'; }
database=$(key database)
user=$(key user)
password=$(key password)

mysql <<SQL
CREATE DATABASE IF NOT EXISTS \`$database\`;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$password';
GRANT ALL PRIVILEGES ON \`$database\`.* TO '$user'@'localhost';
SQL
mysql "$database" < "$here/schema.sql"
echo "Database $database ready for $user"
