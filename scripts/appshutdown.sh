#!/usr/bin/env bash
# Runs the AppShutdown console tool under Mono with the Win32 stand-ins; prints and returns its exit code.
root="$(cd "$(dirname "$0")/.." && pwd)"
[ -f "$root/AppShutdown/bin/Release/net48/AppShutdown.exe" ] && [ -f "$root/stubs/mono.config" ] || { bash "$root/scripts/install.sh" && bash "$root/scripts/build.sh"; } >&2
MONO_CONFIG="$root/stubs/mono.config" mono "$root/AppShutdown/bin/Release/net48/AppShutdown.exe" "$@"
status=$?
echo "exit code: $status"
exit $status
