#!/usr/bin/env bash
# Builds every part and runs all the tests under Mono (the forms tests under Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
# The wininet stand-in, found by Mono for DllImport("wininet.dll") as libwininet.so.
gcc -shared -fPIC -O2 -o stubs/wininet/libwininet.so stubs/wininet/wininet.c
export LD_LIBRARY_PATH="$PWD/stubs/wininet${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet build Jalmebex.slnx -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The pty shim lets Mono's SerialPort open the simulated tonometer's pty.
export LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so"
out=$(mktemp)
status=0
xvfb-run -a mono "$runner" tests/*/bin/Release/net48/*.Tests.dll -parallel none | tee "$out" || status=$?
# The plain closing line: N passed, N failed.
grep -oE 'Total: +[0-9]+, Errors: +[0-9]+, Failed: +[0-9]+, Skipped: +[0-9]+' "$out" | tr -dc '0-9\n ' |
  awk '{t+=$1; e+=$2; f+=$3; s+=$4} END {printf "%d passed, %d failed, %d skipped\n", t-f-e-s, f+e, s}'
rm -f "$out"
exit $status
