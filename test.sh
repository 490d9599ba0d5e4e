#!/usr/bin/env bash
# Builds every part and runs every test under Mono (the Connect window's tests under Xvfb): bash test.sh
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MeltaLio.slnx -nologo -v q
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:$PWD/bin/eventlog"
export MONO_REGISTRY_PATH="$PWD/bin/registry"
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
out=$(mktemp)
xvfb-run -a mono "$runner" bin/Tests.dll -parallel none -noappdomain | tee "$out" || status=$?
# the plain closing line: "Tests: N passed, N failed"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
  awk '{print "Tests: " ($1-$2-$3-$4) " passed, " ($2+$3) " failed, " $4 " skipped"}'
exit $status
