#!/usr/bin/env bash
# Stand-in for the RFID reader, a device: makes a pty pair with socat, PUERTO being the end that the
# settings file names and PUERTO.lector the reader's end, then writes each TAG as the reader's frame
# (10 tag characters, CR, LF), two seconds apart: longer than the one second the code waits before
# it reads. The pair stays until the script is stopped.
# Usage: stubs/lector.sh PUERTO [TAG...]
puerto=$1
shift
socat pty,raw,echo=0,link="$puerto" pty,raw,echo=0,link="$puerto.lector" &
trap 'kill $!' EXIT
while [ ! -e "$puerto.lector" ]; do sleep 0.1; done
for tag in "$@"; do
    sleep 2
    printf '%s\r\n' "$tag" > "$puerto.lector"
done
wait
