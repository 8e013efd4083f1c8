#!/usr/bin/env bash
# Arranca un MariaDB de usar y tirar en loopback, con su propia carpeta de datos y una cuenta de
# pruebas, ejecuta la orden dada con la conexión en variables de entorno y lo para al terminar.
# Instala mariadb-server de Debian si falta.
#   bash scripts/with-mariadb.sh dotnet test PellaRix.sln
set -euo pipefail

if ! command -v mariadbd >/dev/null 2>&1; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mariadb-server >/dev/null
fi

export PELLARIX_TEST_HOST="${PELLARIX_TEST_HOST:-127.0.0.1}"
export PELLARIX_TEST_PORT="${PELLARIX_TEST_PORT:-33061}"
export PELLARIX_TEST_USER="${PELLARIX_TEST_USER:-pellarix}"
export PELLARIX_TEST_PASSWORD="${PELLARIX_TEST_PASSWORD:-pellarix-pruebas}"

data=$(mktemp -d)
socket="$data/mariadb.sock"
user_flag=""; [ "$(id -u)" -eq 0 ] && user_flag="--user=root"

mariadb-install-db --no-defaults $user_flag --datadir="$data/db" --auth-root-authentication-method=socket \
  --skip-test-db >"$data/install.log" 2>&1
mariadbd --no-defaults $user_flag --datadir="$data/db" --socket="$socket" --port="$PELLARIX_TEST_PORT" \
  --bind-address="$PELLARIX_TEST_HOST" --pid-file="$data/mariadb.pid" --log-error="$data/error.log" \
  --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci &
server=$!

stop() { kill "$server" 2>/dev/null || true; wait "$server" 2>/dev/null || true; rm -rf "$data"; }
trap stop EXIT

for _ in $(seq 1 60); do
  mariadb-admin --no-defaults --socket="$socket" -uroot ping >/dev/null 2>&1 && break
  sleep 0.5
done

mariadb --no-defaults --socket="$socket" -uroot <<SQL
CREATE USER '$PELLARIX_TEST_USER'@'%' IDENTIFIED BY '$PELLARIX_TEST_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO '$PELLARIX_TEST_USER'@'%' WITH GRANT OPTION;
SQL

"$@"
