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
MODEMDOCTOR_PORTS="$(mktemp -d)" stubs/pc.sh xvfb-run -a dotnet test --no-build tests/ModemDoctorUSB.Tests
