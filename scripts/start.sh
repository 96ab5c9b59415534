#!/usr/bin/env bash
# Starts the window program under Mono with its stand-ins: the Win32 library (MONO_CONFIG), the media sessions file
# (GUADIAN_MEDIA_SESSIONS), the loopback device playing a WAV (GUADIAN_LOOPBACK_WAV) and the lookup/update service on
# 127.0.0.1 (GUADIAN_SERVICE_URL). Runs under Xvfb when there is no display. Builds first if nothing is built yet.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
out="$root/Updater/bin/Release/net48"
[ -f "$out/Guadian.exe" ] && [ -f "$root/stubs/mono.config" ] || { bash "$root/scripts/install.sh"; bash "$root/scripts/build.sh"; }
run="$root/run"
mkdir -p "$run"
cp -r "$out/." "$run/"
# The device stand-in takes the place of the real loopback capture in the run folder only.
cp "$root/stubs/NAudio.Wasapi/bin/Release/net48/NAudio.Wasapi.dll" "$run/NAudio.Wasapi.dll"
export MONO_CONFIG="$root/stubs/mono.config" MONO_IOMAP=all
export GUADIAN_MEDIA_SESSIONS="${GUADIAN_MEDIA_SESSIONS:-$root/stubs/WindowsMedia/sessions.txt}"
if [ -z "${GUADIAN_LOOPBACK_WAV:-}" ]; then
    GUADIAN_LOOPBACK_WAV="$run/demo-c-major.wav"
    [ -f "$GUADIAN_LOOPBACK_WAV" ] || python3 "$root/scripts/make_demo_wav.py" "$GUADIAN_LOOPBACK_WAV"
fi
export GUADIAN_LOOPBACK_WAV
port="${GUADIAN_SERVICE_PORT:-8765}"
export GUADIAN_SERVICE_URL="${GUADIAN_SERVICE_URL:-http://127.0.0.1:$port}"
mono "$root/stubs/LookupService/bin/Release/net48/LookupService.exe" "$port" "$root/stubs/LookupService/tracks.json" &
service=$!
trap 'kill $service 2>/dev/null || true' EXIT
cd "$run"
if [ -n "${DISPLAY:-}" ]; then
    mono Guadian.exe "$@"
else
    xvfb-run -a -s "-screen 0 1024x768x24" mono Guadian.exe "$@"
fi
