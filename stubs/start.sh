#!/usr/bin/env bash
# Starts the program on Linux under Xvfb with the stand-ins from stubs/: the backend and sign-in
# stand-in on 127.0.0.1 (UA_PORT, default 5080), the browser stand-in first on PATH, and the
# IOKit/CoreFoundation stand-in that MacScreenWakeLock loads. Arguments go to the program
# (--theme=…, --language=…); UA_LOGIN_HINT picks the seed user that signs in.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${UA_PORT:-5080}
need=()
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
[ -e /usr/lib/x86_64-linux-gnu/libwebkit2gtk-4.1.so.0 ] || need+=(libwebkit2gtk-4.1-0)
command -v cc >/dev/null || need+=(gcc)
if [ ${#need[@]} -gt 0 ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"; fi
[ -e /System/Library/Frameworks/IOKit.framework/IOKit ] || bash stubs/macos-frameworks/install.sh
dotnet build stubs/Backend -nologo -v q
dotnet build UniversalApp.macOS -nologo -v q
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --urls="http://127.0.0.1:$port" &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
export PATH="$PWD/stubs/bin:$PATH" UA_BACKEND="http://127.0.0.1:$port"
app=(dotnet UniversalApp.macOS/bin/Debug/net10.0/UniversalApp.macOS.dll --backend="$UA_BACKEND" "$@")
# An X display already set (a desktop, or an Xvfb of your own) is used as it is.
if [ -n "${DISPLAY:-}" ]; then "${app[@]}"; else xvfb-run -a -s "-screen 0 1280x800x24" "${app[@]}"; fi
