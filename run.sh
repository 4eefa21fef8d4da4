#!/usr/bin/env bash
# bash run.sh test    builds everything and runs all tests (under Xvfb)
# bash run.sh start   starts the unit stand-in, prints its port, runs the program
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/ptyfix/libptyfix.so stubs/ptyfix/ptyfix.c -ldl
dotnet build stubs/Unit -v q -nologo
preload=$PWD/stubs/ptyfix/libptyfix.so
case "${1:-}" in
  test)
    LD_PRELOAD=$preload xvfb-run -a dotnet test tests/BRADEMEX.Tests -nologo ;;
  start)
    dotnet build src -v q -nologo
    exec 3< <(bash stubs/start-unit.sh "${2:-stubs/Unit/unit.regs}")
    unit=$!
    read -r port <&3
    echo "Unit stand-in on port: $port  (File > Config: that port, 9600, 8-N-1, station 1)"
    LD_PRELOAD=$preload MONO_IOMAP=all mono src/bin/Debug/net48/BRADEMEX.exe || true
    kill -TERM $unit 2>/dev/null || true ;;
  *) echo "usage: bash run.sh test|start" >&2; exit 2 ;;
esac
