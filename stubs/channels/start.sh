#!/usr/bin/env bash
# Starts the real servers (Debian's python3-pyftpdlib and python3-aiosmtpd) that the network channels use in tests and
# runs on this machine, each in the background and only if its port is not already listening:
#   FTP  127.0.0.1:2121, user norvizo / norvizo-test, rooted in $NORVIZO_FTP_DIR (default /tmp/norvizo-ftp),
#        passive ports 30210-30219, answers MDTM;
#   SMTP 127.0.0.1:2525, a sink that keeps each received message as a file in $NORVIZO_MAIL_DIR/new
#        (default /tmp/norvizo-mail, a Maildir).
set -eu
ftp_dir="${NORVIZO_FTP_DIR:-/tmp/norvizo-ftp}"
mail_dir="${NORVIZO_MAIL_DIR:-/tmp/norvizo-mail}"
py=/usr/bin/python3
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() {
    local port="$1"; shift
    listening "$port" && return 0
    setsid nohup "$@" > "/tmp/norvizo-$port.log" 2>&1 < /dev/null &
    for _ in $(seq 50); do listening "$port" && return 0; sleep 0.1; done
    echo "server on port $port did not start; see /tmp/norvizo-$port.log" >&2
    return 1
}
mkdir -p "$ftp_dir" "$mail_dir/tmp" "$mail_dir/new" "$mail_dir/cur"
start 2121 "$py" -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$ftp_dir" -u norvizo -P norvizo-test -r 30210-30219
start 2525 "$py" -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$mail_dir"
