#!/bin/bash
# Builds everything and runs the tests under Xvfb; the last line is "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")"
./build.sh || exit 1
/usr/bin/python3 stubs/smtp.py /tmp/obnero-maildir > /tmp/obnero-smtp.log 2>&1 &
smtp=$!
trap 'kill $smtp' EXIT
for i in $(seq 100); do grep -q ready /tmp/obnero-smtp.log && break; sleep 0.1; done
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
LD_PRELOAD=$PWD/stubs/bin/ptyserial.so timeout 1800 xvfb-run -a mono $packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
    tests/bin/Debug/net48/OBNERO.Tests.dll -parallel none | tee /tmp/obnero-tests.log
rc=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/obnero-tests.log |
    { read total errors failed skipped; echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"; }
exit $rc
