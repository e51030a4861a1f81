#!/bin/bash
# Builds and starts the program under Mono (under Xvfb when there is no display).
cd "$(dirname "$0")"
./build.sh || exit 1
run=""
[ -z "$DISPLAY" ] && run="xvfb-run -a"
exec $run mono src/bin/Debug/net48/OBNERO.exe
