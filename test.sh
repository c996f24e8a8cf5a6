#!/usr/bin/env bash
# Builds the solution and runs every test under Mono; prints "N passed, N failed" at the end.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build NorviZo.sln -nologo -v q
# Each stand-in folder that needs a server running for the tests starts it (idempotent).
for start in stubs/*/start.sh; do [ -f "$start" ] || continue; bash "$start"; done
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
mono "$runner" bin/NorviZo.Tests.dll -noshadow -xml bin/test-results.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as E
a = E.parse("bin/test-results.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $status
