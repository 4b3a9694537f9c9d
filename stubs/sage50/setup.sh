#!/usr/bin/env bash
# Stands in for a Sage 50 Accounts (UK) install: a MariaDB database with the company tables the
# Sage 50 connector reads, reached through unixODBC (odbc-mariadb) under the DSN the connector
# builds, SageLine50v<version>. Runs as root with no input, on a fresh Debian too: installs what is
# missing, starts MariaDB in the background (no systemd), loads schema.sql and data.sql (again on
# every run), creates the login and registers the DSN. The settings JSON that reaches it:
#   {"version":30,"dataPath":"/var/lib/sage50/ACCDATA","username":"manager","password":"sage50"}
set -euo pipefail
cd "$(dirname "$0")"

VERSION="${SAGE50_VERSION:-30}"
USER_NAME="${SAGE50_USERNAME:-manager}"
PASSWORD="${SAGE50_PASSWORD:-sage50}"
DATABASE="${SAGE50_DATABASE:-sage50}"
SOCKET=/run/mysqld/mysqld.sock

missing=()
for pkg in mariadb-server odbc-mariadb unixodbc; do
  dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
done
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${missing[@]}" >/dev/null
fi

if ! mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld
  chown mysql:mysql /run/mysqld
  if [ ! -d /var/lib/mysql/mysql ]; then
    mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  fi
  nohup mariadbd --user=mysql --datadir=/var/lib/mysql --socket="$SOCKET" \
    >/var/log/sage50-mariadb.log 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin --socket="$SOCKET" ping >/dev/null
fi

mariadb --socket="$SOCKET" -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$DATABASE\`;
CREATE USER IF NOT EXISTS '$USER_NAME'@'localhost' IDENTIFIED BY '$PASSWORD';
ALTER USER '$USER_NAME'@'localhost' IDENTIFIED BY '$PASSWORD';
GRANT SELECT ON \`$DATABASE\`.* TO '$USER_NAME'@'localhost';
SQL
mariadb --socket="$SOCKET" -u root "$DATABASE" < schema.sql
mariadb --socket="$SOCKET" -u root "$DATABASE" < data.sql

# The driver the package registers, or one registered here when the package left none.
DRIVER=$(odbcinst -q -d | tr -d '[]' | grep -m1 -i mariadb || true)
if [ -z "$DRIVER" ]; then
  DRIVER="MariaDB Unicode"
  printf '[%s]\nDriver=%s\nDescription=MariaDB Connector/ODBC\n' "$DRIVER" \
    "$(dpkg -L odbc-mariadb | grep -m1 'libmaodbc.so$')" > /tmp/sage50-driver.ini
  odbcinst -i -d -f /tmp/sage50-driver.ini >/dev/null
fi

# The login comes from the connection string (UID/PWD); the DSN names the server and company.
cat > /tmp/sage50-dsn.ini <<INI
[SageLine50v$VERSION]
Description=Sage 50 stand-in (MariaDB)
Driver=$DRIVER
SERVER=localhost
SOCKET=$SOCKET
DATABASE=$DATABASE
INI
odbcinst -u -s -l -n "SageLine50v$VERSION" >/dev/null 2>&1 || true
odbcinst -i -s -l -f /tmp/sage50-dsn.ini >/dev/null
echo "Sage 50 stand-in ready: DSN SageLine50v$VERSION, user $USER_NAME, database $DATABASE"
