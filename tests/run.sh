#!/usr/bin/env bash
# Builds every part, the stand-ins and the tests, then runs the tests under Mono with a registry,
# HOME and Windows folders of their own. Ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Pelnerix.slnx -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
run=$(mktemp -d)
mkdir -p "$run/registry" "$run/appdata" "$run/localappdata" "$run/programdata" "$run/profile" "$run/temp"
out="$run/xunit.txt"
HOME="$run" MONO_REGISTRY_PATH="$run/registry" MONO_IOMAP=all \
APPDATA="$run/appdata" appdata="$run/appdata" LOCALAPPDATA="$run/localappdata" localappdata="$run/localappdata" PROGRAMDATA="$run/programdata" programdata="$run/programdata" \
USERPROFILE="$run/profile" TEMP="$run/temp" TMPDIR="$run/temp" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Pelnerix.Tests/bin/Debug/net48/Pelnerix.Tests.dll -noshadow 2>&1 | tee "$out"
code=${PIPESTATUS[0]}
line=$(sed 's/^\xEF\xBB\xBF//' "$out" | grep -E '^\s*=== TEST EXECUTION SUMMARY ===' -A5 | grep -E 'Total: ' | tail -1)
total=$(sed -n 's/.*Total: \([0-9]*\).*/\1/p' <<< "$line"); failed=$(sed -n 's/.*Failed: \([0-9]*\).*/\1/p' <<< "$line")
total=${total:-0}; failed=${failed:-0}
if [ "$code" -ne 0 ] && [ "$failed" -eq 0 ]; then failed=1; fi
echo "$((total - failed)) passed, $failed failed"
[ "$code" -eq 0 ] && [ "$total" -gt 0 ]
