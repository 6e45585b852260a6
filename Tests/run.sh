#!/bin/bash
# Builds everything, runs the tests under Mono and ends with "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build ZenleRa.sln -nologo -v q || exit 1
mkdir -p stubs/Modem/bin && gcc -shared -fPIC -o stubs/Modem/bin/ptyshim.so stubs/Modem/ptyshim.c -ldl || exit 1
out=Tests/bin/Debug/net48
shim=$PWD/stubs/Modem/bin/ptyshim.so
(cd $out && MONO_IOMAP=all LD_PRELOAD=$shim mono ZenleRa.Tests.exe -noColor "$@") | tee /tmp/zenlera-tests.log
rc=$?
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*, Not Run: [0-9]*' /tmp/zenlera-tests.log | tail -1)
read total errors failed skipped notrun <<< "$(echo "$summary" | tr -cd '0-9 ' | tr -s ' ')"
echo "$((total - errors - failed - skipped - notrun)) passed, $((errors + failed)) failed"
[ -n "$summary" ] && [ $rc -eq 0 ] && [ $((errors + failed)) -eq 0 ]
