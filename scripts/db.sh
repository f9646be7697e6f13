#!/usr/bin/env bash
# Starts MariaDB (in MSSQL mode, on 127.0.0.1:3307, data under .run/) unless it is running,
# then creates the database dbo anew and loads sql/*.sql, and any further SQL files named.
set -euo pipefail
cd "$(dirname "$0")/.."
RUN="$PWD/.run"
SOCK="$RUN/mysql.sock"
mkdir -p "$RUN"
if ! mysqladmin --socket="$SOCK" -uroot ping >/dev/null 2>&1; then
  if [ ! -d "$RUN/mysql" ]; then
    mysql_install_db --user=root --datadir="$RUN/mysql" >"$RUN/mysql-install.log" 2>&1
  fi
  mysqld --user=root --datadir="$RUN/mysql" --sql-mode=MSSQL --bind-address=127.0.0.1 --port=3307 \
    --socket="$SOCK" --pid-file="$RUN/mysql.pid" --log-error="$RUN/mysql.log" >/dev/null 2>&1 9>&- &
  for _ in $(seq 60); do mysqladmin --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
{
  echo "DROP DATABASE IF EXISTS dbo; CREATE DATABASE dbo CHARACTER SET utf8mb4;"
  echo "CREATE USER IF NOT EXISTS 'api'@'127.0.0.1' IDENTIFIED BY 'api'; GRANT ALL ON dbo.* TO 'api'@'127.0.0.1';"
  echo "GRANT SELECT ON mysql.proc TO 'api'@'127.0.0.1';"
} | mysql --socket="$SOCK" -uroot
for f in sql/*.sql "$@"; do
  mysql --socket="$SOCK" -uroot dbo <"$f"
done
