#!/usr/bin/env bash
# Starts the Qiniu stand-in (bin/QiniuStandIn.exe) on 127.0.0.1:18101 in the background unless something
# already listens there. Objects go to a fresh folder under the temp dir; the keys it accepts are below
# (the tests use the same ones).
set -eu
cd "$(dirname "$0")/../.."
port=18101
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
listening && exit 0
data="$(mktemp -d "${TMPDIR:-/tmp}/qiniu-standin.XXXXXX")"
nohup mono bin/QiniuStandIn.exe "$port" "$data" norvizo-test-ak norvizo-test-sk </dev/null >"$data.log" 2>&1 &
for _ in $(seq 100); do listening && exit 0; sleep 0.1; done
echo "Qiniu stand-in did not start; see $data.log" >&2
exit 1
