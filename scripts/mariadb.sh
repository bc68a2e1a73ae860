#!/usr/bin/env bash
# Installs Debian's mariadb-server when it is missing and starts it on 127.0.0.1 (shared/notes/mariadb-ef6.md):
# the account server's database (Garmevan.StoragePlatform.AccountServer, DBManager) runs on it here. Idempotent: a server that already answers is not
# restarted. Run as root. Settings (environment): SP_MARIADB_PORT (3306), SP_MARIADB_USER (storageplatform),
# SP_MARIADB_PASSWORD (storageplatform): the account that DBManager and the tests connect with.
set -euo pipefail
port="${SP_MARIADB_PORT:-3306}"
user="${SP_MARIADB_USER:-storageplatform}"
password="${SP_MARIADB_PASSWORD:-storageplatform}"

if ! command -v mysqld_safe >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

mkdir -p /run/mysqld
chown mysql:mysql /run/mysqld
if [ ! -d /var/lib/mysql/mysql ]; then
  mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
fi

if ! mariadb-admin --protocol=tcp -h 127.0.0.1 -P "$port" -u "$user" -p"$password" ping >/dev/null 2>&1 \
   && ! mariadb-admin ping >/dev/null 2>&1; then
  # The old driver (MySql.Data 6.9.5) fails on collations with NULL ids unless the server hides them; without
  # UTF8_IS_UTF8MB3 in old_mode, 'utf8' means utf8mb4, which the driver knows.
  nohup mysqld_safe --user=mysql --bind-address=127.0.0.1 --port="$port" \
    --old-mode=NO_NULL_COLLATION_IDS --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
mariadb-admin ping >/dev/null

# The same modes for a server that was started elsewhere; the account that DBManager uses (it creates the account
# server's databases when they are missing).
mariadb -e "SET GLOBAL old_mode = 'NO_NULL_COLLATION_IDS';
SET GLOBAL character_set_server = 'utf8mb4';
SET GLOBAL collation_server = 'utf8mb4_general_ci';
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$password';
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$password';
GRANT ALL PRIVILEGES ON *.* TO '$user'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO '$user'@'localhost' WITH GRANT OPTION;
FLUSH PRIVILEGES;"
echo "mariadb: 127.0.0.1:$port ($user)"
