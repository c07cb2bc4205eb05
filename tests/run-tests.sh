#!/bin/bash
# Builds the whole solution and runs the tests under Mono and Xvfb, each test class in a process and an app folder
# of its own (the program keeps its window and state in statics); prints "P passed, F failed", non-zero on a failure.
cd "$(dirname "$0")/.."
dotnet build RenderBoss.slnx -c Debug -nologo -v q || exit 1
export MONO_IOMAP=all
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe | head -1)
# The runner sits beside the tests, so that the program's own folder (AppDomain.BaseDirectory) is the tests' folder.
cp "$(dirname "$runner")"/* tests/bin/Debug/net48/
passed=0; failed=0
for class in ${TEST_CLASSES:-LibraryTests InstallerTests UpdaterTests StartTests LicenseTests RenderTests IntegrationTests MachineTests ScreenTests}; do
  export XDG_CONFIG_HOME=$(mktemp -d)
  # and a temp folder of its own: the program's fixed temp paths (e.g. 'Render Boss Updates') are not shared with other runs
  export TMPDIR=$(TMPDIR=/tmp mktemp -d)
  out=$(mktemp)
  run="xvfb-run -a mono tests/bin/Debug/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll -parallel none -noshadow -appdomains denied -class Tests.$class"
  # As root, in a network namespace of its own, so that the program's fixed ports (8055) meet nothing else on this machine,
  # and a process namespace, so that the updater's search for the running program (by name) meets no other run's program
  # (bash stays the namespace's first process: xvfb-run as the first one never sees its Xvfb ready).
  if [ "$(id -u)" = 0 ] && unshare -n -p -f --mount-proc true 2>/dev/null; then run="unshare -n -p -f --mount-proc bash -c \"ip link set lo up; $run; exit \\\$?\""; fi
  # The program's own threads may keep the runner's process alive after the summary: end it once the summary is out.
  setsid bash -c "$run" > "$out" 2>&1 &
  pid=$!
  for i in $(seq 1200); do
    grep -qE "Total: [0-9]+" "$out" && { sleep 3; break; }
    kill -0 $pid 2>/dev/null || break
    sleep 1
  done
  kill -- -$pid 2>/dev/null; sleep 1
  grep -vE "^(Error detecting GPU|Could not set X locale|ALSA lib)" "$out"
  summary=$(grep -E "Total: [0-9]+" "$out" | tail -1)
  if [ -z "$summary" ]; then echo "$class: no summary (the run ended early)"; failed=$((failed + 1)); continue; fi
  total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
  f=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
  passed=$((passed + total - errors - f - skipped)); failed=$((failed + errors + f))
done
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
