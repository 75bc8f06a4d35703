#!/usr/bin/env bash
# Installs what the stand-ins need, starts them (status share, ADAM box, syslog server) with
# stubs/config.xml as the service's config.xml, then runs the service in desktop mode. The
# stand-ins end when the service is stopped (Ctrl+C).
set -u
cd "$(dirname "$0")/.." || exit 1
if ! command -v mono >/dev/null || ! command -v rsyslogd >/dev/null || ! /usr/bin/python3 -c "import pymodbus" 2>/dev/null; then
	apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete python3-pymodbus rsyslog || exit 1
fi
dotnet build -c Release 002_XProtectSyrovelService/src/XProtectSyrovelService.csproj || exit 1
config="/usr/share/Contoso/XProtect System Watch"
mkdir -p "$config" /tmp/syrovel
cp stubs/config.xml "$config/config.xml"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
bash stubs/status_share.sh 127.0.0.1 /tmp/syrovel/faults &
/usr/bin/python3 stubs/adam_box.py 5020 &
rsyslogd -n -f stubs/rsyslog.conf -i /tmp/syrovel/rsyslogd.pid &
sleep 2
MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out mono 002_XProtectSyrovelService/src/bin/Release/net48/XProtectSyrovelService.exe -x
