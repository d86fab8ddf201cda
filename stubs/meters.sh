#!/usr/bin/env bash
# Runs COMMAND with the stand-in serial meters (stubs/serialmeter): the CS-2000 on a pty linked as
# /dev/ttyUSB0 and the PR-740 on /dev/ttyUSB1. COMMAND runs with ttymodem.so preloaded (Mono can then
# open a pty) in a mount namespace where /dev/null covers each /dev/ttyS*, so that the drivers' port
# probe never opens the machine's own console port. A stand-in that stops (a meter unplugged) is
# started again. Exits with COMMAND's status.
# Usage: METER_XYZ=X,Y,Z stubs/meters.sh COMMAND...
set -u
here=$(cd "$(dirname "$0")" && pwd)
dotnet build -nologo -v q "$here/serialmeter/SerialMeter.csproj" >/dev/null || exit 1
gcc -shared -fPIC -o "$here/serialmeter/bin/ttymodem.so" "$here/ttymodem.c" -ldl || exit 1

running=$(mktemp)
serve() {
  while [ -e "$running" ]; do
    socat pty,raw,echo=0,link="$1" EXEC:"mono $here/serialmeter/bin/Debug/net48/SerialMeter.exe $2"
  done
}
serve /dev/ttyUSB0 cs2000 &
cs2000=$!
serve /dev/ttyUSB1 pr740 &
pr740=$!
for _ in $(seq 100); do
  [ -e /dev/ttyUSB0 ] && [ -e /dev/ttyUSB1 ] && break
  sleep 0.1
done

binds=""
for port in /dev/ttyS*; do
  [ -e "$port" ] && binds="$binds mount --bind /dev/null $port &&"
done
unshare -m sh -c "$binds exec env LD_PRELOAD=$here/serialmeter/bin/ttymodem.so \"\$@\"" meters "$@"
status=$?

rm -f "$running"
pkill -P "$cs2000" socat
pkill -P "$pr740" socat
wait
exit $status
