#!/usr/bin/env bash
# Builds everything, then runs all tests with xunit's console runner under Mono (and Xvfb for the window tests).
set -uo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
bash "$root/scripts/install.sh" || exit 1
bash "$root/scripts/build.sh" || exit 1
export MONO_CONFIG="$root/stubs/mono.config" MONO_IOMAP=all
runner="$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)"
cd "$root/tests/bin/Release/net48"
xvfb-run -a mono "$runner" Tests.dll -noshadow -parallel none 2>&1 | tee /tmp/guadian-tests.log
status=${PIPESTATUS[0]}
summary=$(grep -E "^=== TEST EXECUTION SUMMARY ===" -A3 /tmp/guadian-tests.log | grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" | tail -1)
total=$(echo "$summary" | sed -E 's/Total: ([0-9]+).*/\1/'); failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/'); skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit $status
