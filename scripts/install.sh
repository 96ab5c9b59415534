#!/usr/bin/env bash
# Installs what a fresh Debian machine lacks to build and run both programs and the tests under Mono
# (mono-devel brings the facade assemblies that the xunit runner and netstandard libraries load).
set -euo pipefail
packages="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil
 libmono-system-runtime-serialization4.0-cil libmono-system-net-http4.0-cil libmono-system-xml-linq4.0-cil
 libmono-system-drawing4.0-cil libmono-system-xml4.0-cil libmono-system-core4.0-cil libmono-system-data4.0-cil
 libmono-system-configuration4.0-cil libmono-system-security4.0-cil libmono-system-numerics4.0-cil
 libmono-microsoft-csharp4.0-cil libmono-system-runtime4.0-cil libgdiplus xvfb xauth gcc fonts-wqy-microhei"
missing=""
for package in $packages; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
