#!/usr/bin/env bash
# Installs what is missing, builds, and runs all the tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")"
./preparar.sh
LD_PRELOAD="$PWD/stubs/lineas_modem.so" xvfb-run -a dotnet test tests
