#!/usr/bin/env bash
# Builds the solution and runs every test under Mono with the xunit console runner.
# Last line: "N passed, N failed" (from the runner's summary); exits non-zero on any failure.
set -uo pipefail
cd "$(dirname "$0")/.."
CONFIG=${CONFIG:-Debug}
if ! dotnet build Avtor.sln -c "$CONFIG" -nologo -v q; then
    echo "build failed"
    exit 1
fi
RUNNER="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LOG=$(mktemp)
mono "$RUNNER" "tests/bin/$CONFIG/net48/Avtor.Tests.dll" -noshadow -parallel none "$@" 2>&1 | tee "$LOG"
RC=${PIPESTATUS[0]}
SUMMARY=$(grep -E 'Total: [0-9]+' "$LOG" | tail -1)
rm -f "$LOG"
if [ -z "$SUMMARY" ]; then
    echo "the test runner gave no summary (exit code $RC)"
    exit 1
fi
count() { echo "$SUMMARY" | grep -Eo "$1: [0-9]+" | grep -Eo '[0-9]+' || echo 0; }
TOTAL=$(count Total) ERRORS=$(count Errors) FAILED=$(count Failed) SKIPPED=$(count Skipped)
FAILS=$((FAILED + ERRORS))
echo "$((TOTAL - FAILED - SKIPPED)) passed, $FAILS failed, $SKIPPED skipped"
[ "$FAILS" -eq 0 ] && [ "$RC" -eq 0 ]
