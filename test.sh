#!/bin/sh
# Builds the stand-ins and the program, then runs every test under Xvfb with the stand-ins.
set -e
cd "$(dirname "$0")"
stubs/build.sh
dotnet build tests/ModemDoctorUSB.Tests
MODEMDOCTOR_PORTS=$(mktemp -d)
LD_PRELOAD=$PWD/stubs/build/libwin32com.so
export MODEMDOCTOR_PORTS LD_PRELOAD
xvfb-run -a dotnet test --no-build tests/ModemDoctorUSB.Tests
