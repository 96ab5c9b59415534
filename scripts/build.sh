#!/usr/bin/env bash
# Builds everything: the Win32 stand-in library, the Mono config, both programs, the stubs and the tests.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"
gcc -shared -fPIC -O2 -o stubs/win32/libwin32stub.so stubs/win32/win32.c
sed "s#\$STUBS#$root/stubs#g" stubs/mono.config.in > stubs/mono.config
for project in AppShutdown/AppShutdown.csproj Updater/Updater.csproj $(ls stubs/*/*.csproj 2>/dev/null) tests/Tests.csproj; do
    dotnet build "$project" -c Release -nologo -v q -clp:ErrorsOnly
done
