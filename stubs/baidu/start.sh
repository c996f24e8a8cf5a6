#!/usr/bin/env bash
# Starts the Baidu netdisk stand-in (bin/BaiduStandIn.exe) on 127.0.0.1:18102 in the background unless something
# already listens there. Files go to a fresh folder under the temp dir; the client id and secret it accepts are below
# (the tests use the same ones).
set -eu
cd "$(dirname "$0")/../.."
port=18102
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
listening && exit 0
data="$(mktemp -d "${TMPDIR:-/tmp}/baidu-standin.XXXXXX")"
nohup mono bin/BaiduStandIn.exe "$port" "$data" norvizo-test-client norvizo-test-secret </dev/null >"$data.log" 2>&1 &
for _ in $(seq 100); do listening && exit 0; sleep 0.1; done
echo "Baidu stand-in did not start; see $data.log" >&2
exit 1
