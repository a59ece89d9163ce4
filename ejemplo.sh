#!/usr/bin/env bash
# Builds the example and starts it on the current DISPLAY against the reader stand-in, which sends
# each TAG given; the port is set through the example's settings file.
# Usage: ./ejemplo.sh uno|masiva [TAG...]
set -e
cd "$(dirname "$0")"
./preparar.sh
dotnet build example
salida=example/bin/Debug/net48
puerto=$(mktemp -d)/puerto
sed "s|COM9|$puerto|" src/Configuracion.xml > "$salida/Configuracion.xml"
modo=$1
shift
stubs/lector.sh "$puerto" "$@" &
trap 'kill $!' EXIT
while [ ! -e "$puerto" ]; do sleep 0.1; done
LD_PRELOAD="$PWD/stubs/lineas_modem.so" mono "$salida/Ejemplo.exe" "$modo"
