#!/bin/sh
# Builds the stand-ins into stubs/build: the Win32 comm API (LD_PRELOAD), the IP Helper API
# (LD_LIBRARY_PATH) and WMI's System.Management (MONO_PATH).
set -e
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -Wall -o build/libwin32com.so win32com.c
gcc -shared -fPIC -O2 -Wall -o build/libiphlpapi.so iphlpapi.c
dotnet build System.Management
