#!/usr/bin/env bash
# Starts a local MariaDB for the tests, with database and user sensorhub (password sensorhub)
# and the schema in sql/. Safe to run again; run as root.
set -euo pipefail

export PATH="$PATH:/usr/sbin:/sbin"
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
schema="$here/../sql/bus_device.sql"
log=/var/log/mariadb-ci.log

if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
    echo "mariadb.sh: installing mariadb-server"
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if mysqladmin ping --silent >/dev/null 2>&1; then
    echo "mariadb.sh: MariaDB already running"
else
    echo "mariadb.sh: starting MariaDB (log: $log)"
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    if [ ! -d /var/lib/mysql/mysql ]; then
        mariadb-install-db --user=mysql --datadir=/var/lib/mysql >>"$log" 2>&1
    fi
    # Detached, with no tie to this shell's output, so callers reading our output are not held open.
    setsid mysqld_safe </dev/null >>"$log" 2>&1 &
    for _ in $(seq 1 30); do
        if mysqladmin ping --silent >/dev/null 2>&1; then
            break
        fi
        sleep 1
    done
    if ! mysqladmin ping --silent >/dev/null 2>&1; then
        echo "mariadb.sh: MariaDB did not answer within 30 s; last lines of $log:" >&2
        tail -n 30 "$log" >&2 || true
        exit 1
    fi
    echo "mariadb.sh: MariaDB is up"
fi

mysql -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS sensorhub;
CREATE USER IF NOT EXISTS 'sensorhub'@'127.0.0.1' IDENTIFIED BY 'sensorhub';
CREATE USER IF NOT EXISTS 'sensorhub'@'localhost' IDENTIFIED BY 'sensorhub';
GRANT ALL PRIVILEGES ON sensorhub.* TO 'sensorhub'@'127.0.0.1';
GRANT ALL PRIVILEGES ON sensorhub.* TO 'sensorhub'@'localhost';
FLUSH PRIVILEGES;
SQL
mysql -u root sensorhub <"$schema"
echo "mariadb.sh: database sensorhub ready"
