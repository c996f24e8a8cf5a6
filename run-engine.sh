#!/usr/bin/env bash
# Starts the engine here in the foreground (Ctrl+C stops it) with what it needs from stubs/: the servers that
# stubs/*/start.sh start, the SQL Server stand-in on 127.0.0.1:14330, stubs/disks on PATH, and a config that points the
# cloud endpoints at the stand-ins. Run as root after the prerequisites in README.md are installed.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build NorviZo.sln -nologo -v q
for start in stubs/*/start.sh; do [ -f "$start" ] || continue; bash "$start"; done
if ! (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; then
    mkdir -p /tmp/norvizo-mssql
    nohup mono bin/MssqlStub.exe 14330 /tmp/norvizo-mssql sa 'Passw0rd!' </dev/null >/tmp/norvizo-14330.log 2>&1 &
fi
sed -e 's|run-engine.sh):$|run-engine.sh): -->|' -e '/^    -->$/d' 012_NorviZoEngine/App.config > bin/NorviZo.Engine.exe.config
export PATH="$PWD/stubs/disks:$PATH"
exec mono bin/NorviZo.Engine.exe --console
