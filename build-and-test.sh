#!/usr/bin/env bash
# Builds every project of Xfe.slnx and runs every test under Mono, on a virtual display (xvfb-run) for Windows Forms; the failed tests are listed again at the end.
set -euo pipefail
export MONO_IOMAP=all
cd "$(dirname "$0")"
dotnet build Xfe.slnx -c Release
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)"
status=0
passed=0
failed=0
failures="$(mktemp)"
for project in $(grep -o 'tests/[^"]*\.Tests\.csproj' Xfe.slnx); do
  tests="$(dirname "$project")/bin/Release/$(basename "$project" .csproj).dll"
  out="$(mktemp)"
  xvfb-run -a mono "$runner" "$tests" -parallel none | tee "$out" || status=1
  read -r total errors fails < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$out" | tail -1)
  passed=$((passed + ${total:-0} - ${errors:-0} - ${fails:-0}))
  failed=$((failed + ${errors:-0} + ${fails:-0}))
  grep -F -A6 '[FAIL]' "$out" >> "$failures" || true
  rm -f "$out"
done
cat "$failures"
rm -f "$failures"
echo "$passed passed, $failed failed"
exit $status
