#!/usr/bin/env bash
# Installs what is missing from Debian's packages, builds the stand-in for SLABHIDDevice_C.dll and
# the code, and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth
fi
gcc -shared -fPIC -O2 -o stubs/SLABHIDDevice_C/libSLABHIDDevice_C.so stubs/SLABHIDDevice_C/SLABHIDDevice_C.c
export LD_LIBRARY_PATH="$PWD/stubs/SLABHIDDevice_C${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
xvfb-run -a dotnet test tests
