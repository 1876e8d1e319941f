#!/bin/bash
# Builds the check, then runs the built exe as a separate process, as the monitoring system does.
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q || exit 1
EXE=src/bin/Release/net48/check_avira_smc.exe
pass=0
fail=0

# check NAME CODE TEXT ARG...: the run exits CODE and prints TEXT.
check() {
    local name=$1 code=$2 text=$3
    shift 3
    out=$(mono "$EXE" "$@" 2>&1)
    rc=$?
    if [ "$rc" = "$code" ] && [[ $out == *"$text"* ]]; then
        pass=$((pass + 1))
    else
        fail=$((fail + 1))
        echo "FAIL $name: exit $rc, wanted $code and \"$text\""
        echo "$out"
    fi
}

# job 5: information
check version 3 "check_avira_smc - 1.6" version
check usage 3 "check_avira_smc database=<Fullpath>" usage
check help 3 "timeout  - Seconds before the plugin times out (default = 15)" help

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
