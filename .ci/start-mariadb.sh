#!/usr/bin/env bash
# Starts a private MariaDB server for the tests: bound to 127.0.0.1:3306, data in /tmp/psa-mariadb.
# Idempotent: when it already answers, only the database and the user are ensured.
# Credentials the tests use (give them to stubs/host/make-host.sh as DB_* env vars):
#   DB_HOST=127.0.0.1 DB_PORT=3306 DB_USER=psa_admin DB_PASSWORD=psa_test_pw DB_NAME=psa
# psa_admin has all privileges on every database, with GRANT OPTION, connecting over TCP.
set -euo pipefail

base=/tmp/psa-mariadb
sock=$base/mysqld.sock
user=$(id -un)
[ "$(id -u)" = 0 ] && user=mysql

client() { mariadb --no-defaults --socket="$sock" -uroot "$@"; }

if ! client -e 'SELECT 1' >/dev/null 2>&1; then
  if [ ! -d "$base/data/mysql" ]; then
    mkdir -p "$base"
    chown "$user" "$base"
    mariadb-install-db --no-defaults --user="$user" --datadir="$base/data" \
      --auth-root-authentication-method=socket >"$base/install.log" 2>&1
  fi
  chown -R "$user" "$base"
  nohup mariadbd --no-defaults --user="$user" --datadir="$base/data" --socket="$sock" \
    --pid-file="$base/mysqld.pid" --bind-address=127.0.0.1 --port=3306 \
    --log-error="$base/error.log" --skip-name-resolve \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    client -e 'SELECT 1' >/dev/null 2>&1 && break
    sleep 1
  done
  client -e 'SELECT 1' >/dev/null 2>&1 || { echo "MariaDB did not start, see $base/error.log" >&2; exit 1; }
fi

client <<'SQL'
CREATE DATABASE IF NOT EXISTS psa;
CREATE USER IF NOT EXISTS 'psa_admin'@'127.0.0.1' IDENTIFIED BY 'psa_test_pw';
CREATE USER IF NOT EXISTS 'psa_admin'@'localhost' IDENTIFIED BY 'psa_test_pw';
GRANT ALL PRIVILEGES ON *.* TO 'psa_admin'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'psa_admin'@'localhost' WITH GRANT OPTION;
FLUSH PRIVILEGES;
SQL
