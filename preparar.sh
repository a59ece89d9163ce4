#!/usr/bin/env bash
# Installs what is missing (Debian's mono-devel, xvfb, xauth, socat; run as root) and builds the
# modem-line stand-in stubs/lineas_modem.so.
set -e
cd "$(dirname "$0")"
faltan=
for paquete in mono-devel xvfb xauth socat; do
    dpkg -s "$paquete" >/dev/null 2>&1 || faltan="$faltan $paquete"
done
if [ -n "$faltan" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $faltan
fi
gcc -shared -fPIC -o stubs/lineas_modem.so stubs/lineas_modem.c -ldl
