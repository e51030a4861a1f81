#!/bin/bash
# Builds, starts the device stand-in on a virtual cable (pick /dev/ttyACM0 in the window) and the
# mail stand-in, then the program under Mono (under Xvfb when there is no display). Options go to the device
# stand-in, e.g. ./start.sh --type 188 or ./start.sh --frames frames.txt
cd "$(dirname "$0")"
./build.sh || exit 1
run=/tmp/obnero-run
mkdir -p $run
socat pty,raw,echo=0,link=/dev/ttyACM0 pty,raw,echo=0,link=$run/device-side &
stubs=$!
for i in $(seq 50); do [ -e $run/device-side ] && break; sleep 0.1; done
mono stubs/device/bin/Debug/net48/Device.exe $run/device-side --fw-out $run/firmware.bin "$@" > $run/device.log &
stubs="$stubs $!"
/usr/bin/python3 stubs/smtp.py $run/maildir > $run/smtp.log 2>&1 &
stubs="$stubs $!"
trap 'kill $stubs 2>/dev/null' EXIT
xvfb=""
[ -z "$DISPLAY" ] && xvfb="xvfb-run -a"
LD_PRELOAD=$PWD/stubs/bin/ptyserial.so $xvfb mono src/bin/Debug/net48/OBNERO.exe
