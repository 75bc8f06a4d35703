#!/usr/bin/env bash
# Installs Mono where it is missing, builds both programs and the tests, runs the tests under Mono
# and ends with the runner's summary as "N passed, N failed".
set -u
cd "$(dirname "$0")/.." || exit 1
if ! command -v mono >/dev/null || ! command -v mono-service >/dev/null; then
	apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete || exit 1
fi
dotnet build -c Release tests/Tests.csproj || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
output=$(mktemp)
MONO_IOMAP=all mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Release/net48/Tests.dll -parallel none | tee "$output"
status=${PIPESTATUS[0]}
read -r total errors failed skipped < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$output")
rm -f "$output"
[ -n "${total:-}" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed"
exit "$status"
