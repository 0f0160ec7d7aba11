#!/usr/bin/env bash
# Installs (when missing) and starts the local MariaDB (engine code "mysql") and PostgreSQL
# servers on 127.0.0.1, with the user taldaren / taldaren that the example and the tests use.
# Run as root.
set -euo pipefail

if ! command -v mariadbd >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server postgresql >/dev/null
fi

service mariadb start >/dev/null
mariadb -e "CREATE USER IF NOT EXISTS 'taldaren'@'%' IDENTIFIED BY 'taldaren';
            GRANT ALL PRIVILEGES ON *.* TO 'taldaren'@'%' WITH GRANT OPTION;"

service postgresql start >/dev/null
until su postgres -c "pg_isready -q -h 127.0.0.1"; do sleep 1; done
su postgres -c "psql -q -c \"DO \\\$\\\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'taldaren') THEN
        CREATE ROLE taldaren LOGIN SUPERUSER PASSWORD 'taldaren';
    END IF;
END \\\$\\\$;\""
echo "MariaDB on 127.0.0.1:3306 and PostgreSQL on 127.0.0.1:5432 are up (user taldaren)."
