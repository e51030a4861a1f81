#!/bin/bash
# Installs the Debian packages the program, its stand-ins and tests need, then builds them.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-devel xvfb xauth socat gcc python3-aiosmtpd openssl; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build -nologo -v q tests >/dev/null
dotnet build -nologo -v q stubs/device >/dev/null
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptyserial.so stubs/ptyserial.c -ldl
