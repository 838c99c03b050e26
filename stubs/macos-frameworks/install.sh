#!/usr/bin/env bash
# Builds the IOKit/CoreFoundation stand-in and puts it at the paths MacScreenWakeLock's DllImports name.
set -euo pipefail
src="$(dirname "$0")/frameworks.c"
for fw in IOKit CoreFoundation; do
  dir=/System/Library/Frameworks/$fw.framework
  mkdir -p "$dir"
  cc -shared -fPIC -O2 -o "$dir/$fw" "$src"
done
