#!/usr/bin/env bash
# Runs the AppShutdown console tool under Mono with the Win32 stand-ins; prints and returns its exit code.
root="$(cd "$(dirname "$0")/.." && pwd)"
MONO_CONFIG="$root/stubs/mono.config" mono "$root/001_AppShutdown/bin/Release/net48/AppShutdown.exe" "$@"
status=$?
echo "exit code: $status"
exit $status
