#!/bin/bash
# Builds the check, then runs the built exe as a separate process, as the monitoring system does.
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q || exit 1
EXE=src/bin/Release/net48/check_avira_smc.exe
WORK=$(mktemp -d)
trap 'rm -rf "$WORK"' EXIT
pass=0
fail=0

# check NAME CODE TEXT ARG...: the run exits CODE and prints TEXT, a pattern where * stands for
# any text. Mono keeps the HKCU key under $HOME, which each job sets to a fresh folder.
check() {
    local name=$1 code=$2 text=$3
    shift 3
    out=$(mono "$EXE" "$@" 2>&1)
    rc=$?
    if [ "$rc" = "$code" ] && [[ $out == *$text* ]]; then
        pass=$((pass + 1))
    else
        fail=$((fail + 1))
        echo "FAIL $name: exit $rc, wanted $code and \"$text\""
        echo "$out"
    fi
}

# Information
check version 3 "check_avira_smc - 1.6" version
check usage 3 "check_avira_smc database=<Fullpath>" usage
check help 3 "timeout  - Seconds before the plugin times out (default = 15)" help

# newdb FILE: a stand-in database made from stubs/events.sql
newdb() {
    mkdir -p "$(dirname "$1")"
    sqlite3 "$1" < stubs/events.sql
}

# add FILE TYPE LEVEL MSG: one event, issued now
add() {
    sqlite3 "$1" "INSERT INTO events (Event_Type, Event_Level, Issue_Time, Issue_Time2, Msg)
        VALUES ($2, $3, strftime('%Y-%m-%d %H:%M:%f', 'now'), strftime('%d.%m.%Y %H:%M:%S', 'now'), '$4')"
}

# Alarm events on an Access file; the position is kept between runs
export HOME=$WORK/home1
DB=$WORK/ev.db
newdb "$DB"
add "$DB" 1001 1 "Update done"
check first-run 0 "Avira_smc OK: Plugin initialising. Wait for next run." database="$DB"
add "$DB" 1019 1 "Virus found"
add "$DB" 1012 5 "Scan failed"
add "$DB" 1012 2 "Scan slow"
check alarms 2 "Avira_smc CRITICAL: 3 new Events in database. 2 critical, 0 warning*: Virus found*: Scan failed*| events=3" database="$DB"
check position-kept 0 "Avira_smc OK: 0 new Events in database. 0 critical, 0 warning | events=0" database="$DB"

# a first run on an empty table initialises too
newdb "$WORK/empty.db"
HOME=$WORK/home0 check first-run-empty 0 "Plugin initialising." database="$WORK/empty.db"

# Debug shows the last Event_ID and each new event
add "$DB" 1001 1 "Update done"
check debug 0 "Last Event_ID: 4*5 - 1001 - 1 - * - Update done*1 new Events" database="$DB" debug

# SQL Server, whose stand-in is the folder SERVER/INSTANCE holding the catalog
export HOME=$WORK/home2
newdb "$WORK/srv/SQLEXPRESS/avira_db"
add "$WORK/srv/SQLEXPRESS/avira_db" 1001 1 "Update done"
check sql-first-run 0 "Plugin initialising." "sql=$WORK/srv\SQLEXPRESS" database=avira_db
add "$WORK/srv/SQLEXPRESS/avira_db" 1019 1 "Virus found"
check sql-alarm 2 "1 new Events in database. 1 critical, 0 warning*: Virus found" "sql=$WORK/srv\SQLEXPRESS" database=avira_db

# Licence expiry, read from the sixth word of the latest type-1007 event
for band in "10 2 CRITICAL" "45 1 WARNING" "90 0 OK"; do
    set -- $band
    add "$DB" 1007 1 "The licence will expire on $(date -d "+$1 days" +%d.%m.%Y) please renew"
    check "licence-$3" "$2" "Avira_smc $3: The licence will expire on * | daysLeft=" database="$DB" licence
done

# A query held past the timeout by another sqlite3
export HOME=$WORK/home4
(echo "BEGIN EXCLUSIVE;"; sleep 4) | sqlite3 "$DB" &
sleep 1
check timeout 3 "UNKNOWN: Plugin terminated. Timeout achieve (1 sec)" database="$DB" timeout=1
wait

# Errors
check missing-database 3 "Failed to open database $WORK/none.db" database="$WORK/none.db"
check no-value 3 "UNKNOWN: Internal Plugin Error." database

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
