#!/bin/sh
# Starts Modem Doctor USB here with the stand-ins: the modem stand-in on a serial port
# (MODEM_PORT, default COM3, at MODEM_SETTINGS, default 115200,8,N,1, answering from
# MODEM_PROFILE, default airlink), then the program. Without a DISPLAY it starts Xvfb on :99.
set -e
cd "$(dirname "$0")"
stubs/build.sh
dotnet build src >/dev/null
export MODEMDOCTOR_PORTS="${MODEMDOCTOR_PORTS:-$(mktemp -d)}"
if [ -z "$DISPLAY" ]; then
	Xvfb :99 >/dev/null 2>&1 &
	xvfb=$!
	export DISPLAY=:99
	echo "Xvfb on $DISPLAY"
fi
python3 -u stubs/modem.py --serial "${MODEM_PORT:-COM3}" --settings "${MODEM_SETTINGS:-115200,8,N,1}" \
	--profile "${MODEM_PROFILE:-airlink}" &
modem=$!
sleep 1
LD_PRELOAD=$PWD/stubs/build/libwin32com.so mono src/bin/Debug/net48/ModemDoctorUSB.exe || true
kill $modem ${xvfb:-}
