#!/bin/sh
# Builds the plug-in (with the VDDK stand-in of stubs/), the example and the tests, then runs the
# tests with xunit's console runner under Mono and Xvfb, one at a time (they open Windows Forms).
set -e
cd "$(dirname "$0")"
dotnet build example -nologo -v q
dotnet build tests -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/VMwareVmdkOfficial.Tests.dll -parallel none > "$log" 2>&1 || status=$?
cat "$log"
# The runner's summary as the plain closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  while read total errors failed skipped; do
    echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
  done
rm -f "$log"
exit $status
