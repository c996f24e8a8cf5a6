#!/usr/bin/env bash
# Starts Debian's MariaDB on 127.0.0.1:3306 (the MySQL server the MySQL tests talk to) if it is not up yet,
# and makes the tests' user norvizo / norvizo-test with every privilege. Run as root; safe to run again.
set -euo pipefail
if ! mariadb-admin ping --silent > /dev/null 2>&1; then
    service mariadb start < /dev/null > /dev/null
    for i in $(seq 30); do mariadb-admin ping --silent > /dev/null 2>&1 && break; sleep 1; done
fi
mariadb < /dev/null -e "
CREATE USER IF NOT EXISTS 'norvizo'@'127.0.0.1' IDENTIFIED BY 'norvizo-test';
CREATE USER IF NOT EXISTS 'norvizo'@'localhost' IDENTIFIED BY 'norvizo-test';
GRANT ALL PRIVILEGES ON *.* TO 'norvizo'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'norvizo'@'localhost' WITH GRANT OPTION;"
