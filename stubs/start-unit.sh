#!/bin/bash
# Starts the unit stand-in (stubs/Unit, see Unit.cs) on one end of a socat pseudo-terminal pair
# and prints the other end's path, the port the program should use, as one line on stdout.
# Usage: start-unit.sh [register file]   (default: stubs/Unit/unit.regs)
# Runs until SIGTERM/SIGINT or until its parent exits; then it stops both and removes its temp dir.
here=$(cd "$(dirname "$0")" && pwd)
regs=$(realpath "${1:-$here/Unit/unit.regs}")
exe=$here/Unit/bin/Debug/net48/Unit.exe
[ -f "$exe" ] || dotnet build "$here/Unit" >&2 || exit 1
d=$(mktemp -d "${TMPDIR:-/tmp}/brademex-unit.XXXXXX")
parent=$PPID
stop() { kill $unit $pty 2>/dev/null; wait $unit $pty 2>/dev/null; rm -rf "$d"; exit ${1:-0}; }
trap stop TERM INT HUP
socat pty,raw,echo=0,link="$d/program" pty,raw,echo=0,link="$d/unit" 2>"$d/socat.log" &
pty=$!
for i in $(seq 50); do [ -e "$d/program" ] && [ -e "$d/unit" ] && break; sleep 0.1; done
mono "$exe" "$d/unit" "$regs" >"$d/unit.log" 2>&1 &
unit=$!
for i in $(seq 300); do grep -qs ready "$d/unit.log" && break; sleep 0.1; done
grep -qs ready "$d/unit.log" || { cat "$d"/*.log >&2; stop 1; }
echo "$d/program"
while kill -0 $parent 2>/dev/null; do sleep 1 & wait $!; done
stop
