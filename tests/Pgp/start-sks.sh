#!/usr/bin/env bash
# Starts Debian's SKS key server (HKP: /pks/add, /pks/lookup) with an empty key database in
# folder $1, listening on 127.0.0.1:$2 (and recon on $2+1), standalone (no mail sync).
# Prints its process id once it answers.
set -euo pipefail
dir=$(realpath -m "$1"); port=$2
mkdir -p "$dir/var/lib/sks" "$dir/var/log/sks" "$dir/var/run/sks"
cd "$dir"
sks build -basedir "$dir" -n 1 -cache 10 >/dev/null 2>&1
sks db -basedir "$dir" -hkp_address 127.0.0.1 -hkp_port "$port" -recon_address 127.0.0.1 -recon_port $((port + 1)) -disable_mailsync >/dev/null 2>&1 &
pid=$!
for i in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
echo $pid
