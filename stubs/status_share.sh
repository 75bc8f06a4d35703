#!/usr/bin/env bash
# Stand-in for a video server's status share: every second it rewrites
# /HOST/admin$/XProtectRecSrv/XpSyrovelStatus.csv, which is where MONO_IOMAP=all finds
# \\HOST\admin$\XProtectRecSrv\XpSyrovelStatus.csv: the current UTC time, then pin 3 (camera) and
# pin 4 (disk) as ERR when FAULTS_FILE names them, else OK. FAULTS_FILE is reread each second.
# Usage: status_share.sh [HOST] [FAULTS_FILE]
host=${1:-127.0.0.1}
faults=${2:-/tmp/syrovel/faults}
dir="/$host/admin\$/XProtectRecSrv"
mkdir -p "$dir" "$(dirname "$faults")"
touch "$faults"
status() { grep -qw "$1" "$faults" && echo ERR || echo OK; }
while true; do
	{
		date -u +"Status,%Y,%m,%d,%H,%M,%S"
		echo "3,Camera,$(status 3)"
		echo "4,Disk,$(status 4)"
	} > "$dir/XpSyrovelStatus.tmp"
	mv "$dir/XpSyrovelStatus.tmp" "$dir/XpSyrovelStatus.csv"
	sleep 1
done
