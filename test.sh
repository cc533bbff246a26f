#!/bin/sh
# Builds the stand-ins and the program, then runs every test (as root) under Xvfb in the PC
# side of the USB/Net namespaces, with the stand-ins.
set -e
cd "$(dirname "$0")"
stubs/build.sh
dotnet build tests/ModemDoctorUSB.Tests
dotnet build example
stubs/usbnet.sh up
trap 'stubs/usbnet.sh down' EXIT
ip netns exec mdpc env MODEMDOCTOR_PORTS="$(mktemp -d)" MODEMDOCTOR_MODEM_ADDRESS=192.168.14.31 \
	LD_PRELOAD="$PWD/stubs/build/libwin32com.so" LD_LIBRARY_PATH="$PWD/stubs/build" MONO_PATH="$PWD/stubs/build" \
	xvfb-run -a dotnet test --no-build tests/ModemDoctorUSB.Tests
