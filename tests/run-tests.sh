#!/bin/bash
# Builds the whole solution and runs the tests under Mono and Xvfb; prints "P passed, F failed" and exits non-zero on a failure.
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build RenderBoss.slnx -c Debug -nologo -v q || exit 1
export MONO_IOMAP=all
# A folder of its own for the app folder (%APPDATA%) and the other copies' files.
export XDG_CONFIG_HOME=$(mktemp -d)
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe | head -1)
out=$(mktemp)
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none -noshadow 2>&1 | tee "$out"
summary=$(grep -E "Total: [0-9]+" "$out" | tail -1)
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ $((errors + failed)) -eq 0 ]
