#!/bin/sh
# Builds the stand-ins into stubs/build: the Win32 comm API (LD_PRELOAD).
set -e
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -Wall -o build/libwin32com.so win32com.c
