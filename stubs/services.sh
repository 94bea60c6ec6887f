#!/bin/bash
# Starts what stands in for the maker's servers on this machine:
#  - MariaDB (Debian's mariadb-server) with the database `melmeren`, made anew from
#    MelmeRen/db/schema.sql and sample-data.sql on every call, and the user melmeren/melmeren;
#  - the FTP server (Debian's python3-pyftpdlib) on 127.0.0.1:2121, account ftpuser/ftppass, root
#    $MELMEREN_FTP_ROOT (default /tmp/melmeren-ftp); stubs/sample-test/ is zipped to tests/sample.zip
#    there when it exists, and results/ is emptied;
#  - the web-server stand-in stubs/webserver.py on 127.0.0.1:8088.
# Every call resets the database and restarts the FTP and web servers; `services.sh stop` stops all
# three. Logs: /tmp/melmeren-ftp.log, /tmp/melmeren-web.log.
set -e
here=$(cd "$(dirname "$0")" && pwd)
db="$here/../MelmeRen/db"
ftpRoot=${MELMEREN_FTP_ROOT:-/tmp/melmeren-ftp}
python=/usr/bin/python3   # Debian's, which has pyftpdlib and pymysql

stopServer() # pid file
{
    if [ -f "$1" ]; then
        kill "$(cat "$1")" 2>/dev/null || true
        rm -f "$1"
    fi
}

waitPort() # port
{
    for i in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on port $1" >&2
    return 1
}

stopServer /tmp/melmeren-ftp.pid
stopServer /tmp/melmeren-web.pid
if [ "$1" = "stop" ]; then
    service mariadb stop
    exit 0
fi

service mariadb start
mariadb <<'SQL'
DROP DATABASE IF EXISTS melmeren;
CREATE DATABASE melmeren CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'melmeren'@'localhost' IDENTIFIED BY 'melmeren';
GRANT ALL ON melmeren.* TO 'melmeren'@'localhost';
SQL
mariadb melmeren < "$db/schema.sql"
mariadb melmeren < "$db/sample-data.sql"

rm -rf "$ftpRoot/results"
mkdir -p "$ftpRoot/results" "$ftpRoot/tests"
if [ -d "$here/sample-test" ]; then
    rm -f "$ftpRoot/tests/sample.zip"
    (cd "$here/sample-test" && "$python" -m zipfile -c "$ftpRoot/tests/sample.zip" *)
fi

sleep 0.5   # the old servers let go of their ports
setsid "$python" -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$ftpRoot" -u ftpuser -P ftppass -r 60000-60100 \
    < /dev/null > /tmp/melmeren-ftp.log 2>&1 &
echo $! > /tmp/melmeren-ftp.pid
setsid "$python" "$here/webserver.py" < /dev/null > /tmp/melmeren-web.log 2>&1 &
echo $! > /tmp/melmeren-web.pid
waitPort 2121
waitPort 8088
echo "services up: MariaDB (melmeren), FTP 127.0.0.1:2121 ($ftpRoot), web 127.0.0.1:8088"
