#!/usr/bin/env bash
# Builds the whole solution and runs all tests under Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SmartBudget.sln -c Debug -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
out=$(mktemp)
set +e
# the runner runs from the tests' folder: plug-ins load from the start folder (SmartBudget.exe beside it)
bin=tests/SmartBudget.Tests/bin/Debug/net48
cp "$(dirname "$runner")"/* "$bin"/
# a fresh home: Mono's file dialogs remember their last folder in ~/.mono, and a folder that is gone stops them; a run that hangs is stopped after 30 minutes
home=$(mktemp -d)
HOME="$home" xvfb-run -a timeout 1800 mono "$bin/xunit.console.exe" "$bin/SmartBudget.Tests.dll" -noshadow -parallel none 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
rm -rf "$home"
set -e
summary=$(grep -E '=== TEST EXECUTION SUMMARY ===' -A 3 "$out" | grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' | tail -1)
rm -f "$out"
total=$(echo "$summary" | sed -E 's/Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then echo "no test summary"; exit 1; fi
echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ] && [ "$total" -gt 0 ]
