#!/bin/bash
# Starts a MariaDB server for the project (its own data folder, TCP 127.0.0.1:3307),
# creates the database and user welralia/welralia, and loads schema.sql next to this file.
# Run it again at any time: a server that is already up only gets the schema (re)loaded.
# Leaves the server running in the background. Needs Debian's mariadb-server (10.11).
#   Connection string: Provider=MySqlClient;Server=127.0.0.1;Port=3307;Database=welralia;Uid=welralia;Pwd=welralia;
#   Stop it: kill "$(cat /tmp/welralia-db/mariadbd.pid)"
# WELRALIA_DB_DIR and WELRALIA_DB_PORT override the folder and the port.
set -e

DB_DIR="${WELRALIA_DB_DIR:-/tmp/welralia-db}"
PORT="${WELRALIA_DB_PORT:-3307}"
SCHEMA="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/schema.sql"
CNF="$DB_DIR/my.cnf"
LOG="$DB_DIR/mariadbd.log"

# The project user over TCP, as the code connects.
client() {
    MYSQL_PWD=welralia mariadb --no-defaults --protocol=tcp -h 127.0.0.1 -P "$PORT" -u welralia "$@"
}
answers() {
    client -e 'SELECT 1' welralia >/dev/null 2>&1
}

if ! answers; then
    # .installed marks a data folder that mariadb-install-db finished; any other is redone.
    if [ ! -f "$DB_DIR/data/.installed" ]; then
        rm -rf "$DB_DIR/data"
        mkdir -p "$DB_DIR/data"
    fi
    # lower_case_table_names=1: the code writes both cnData and cnDATA.
    # sql_mode without STRICT_TRANS_TABLES, which would refuse text that does not fit a column.
    cat > "$CNF" <<EOF
[mysqld]
user=$(id -un)
datadir=$DB_DIR/data
socket=$DB_DIR/mariadbd.sock
pid-file=$DB_DIR/mariadbd.pid
log-error=$LOG
port=$PORT
bind-address=127.0.0.1
skip-name-resolve
lower_case_table_names=1
sql_mode=NO_ENGINE_SUBSTITUTION
character-set-server=utf8mb4
collation-server=utf8mb4_general_ci
EOF
    if [ ! -f "$DB_DIR/data/.installed" ]; then
        # FLUSH PRIVILEGES first: the bootstrap runs without grant tables until then.
        cat > "$DB_DIR/init.sql" <<'EOF'
FLUSH PRIVILEGES;
CREATE DATABASE IF NOT EXISTS welralia;
CREATE USER IF NOT EXISTS 'welralia'@'localhost' IDENTIFIED BY 'welralia';
CREATE USER IF NOT EXISTS 'welralia'@'127.0.0.1' IDENTIFIED BY 'welralia';
GRANT ALL PRIVILEGES ON welralia.* TO 'welralia'@'localhost';
GRANT ALL PRIVILEGES ON welralia.* TO 'welralia'@'127.0.0.1';
EOF
        if ! mariadb-install-db --defaults-file="$CNF" --skip-test-db \
                --extra-file="$DB_DIR/init.sql" > "$DB_DIR/install.log" 2>&1; then
            echo "start-db.sh: mariadb-install-db failed; see $DB_DIR/install.log" >&2
            tail -n 20 "$DB_DIR/install.log" >&2
            exit 1
        fi
        touch "$DB_DIR/data/.installed"
    fi
    setsid mariadbd --defaults-file="$CNF" < /dev/null > /dev/null 2>&1 &
    for _ in $(seq 1 60); do
        answers && break
        sleep 0.5
    done
    if ! answers; then
        echo "start-db.sh: MariaDB did not answer on 127.0.0.1:$PORT; see $LOG" >&2
        tail -n 20 "$LOG" >&2 || true
        exit 1
    fi
fi

client welralia < "$SCHEMA"
# The task step's DLL is where the build puts welraLia.valtaLio on this machine.
STEP_DLL="$(cd "$(dirname "$SCHEMA")/.." && pwd)/bin/Debug/net48/welraLia.valtaLio.dll"
client welralia -e "UPDATE deStepDefs SET stepDLLPath='$STEP_DLL' WHERE stepName='task'"
echo "MariaDB for welralia is up on 127.0.0.1:$PORT (data in $DB_DIR); schema loaded."
