#!/bin/sh
# Builds the native stand-ins (libVirtRegModule.so for VirtRegModule.dll, libwinapi.so for the
# Windows API dlls) into the folder given as the first argument, next to the exe.
set -e
out="${1:?usage: build.sh <output folder>}"
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libVirtRegModule.so" "$here/VirtRegModule.c" -lpthread
gcc -shared -fPIC -O2 -o "$out/libwinapi.so" "$here/winapi.c" -lpthread
