#!/bin/sh
# Starts Modem Doctor USB here with the stand-ins (as root): the USB/Net namespaces with the
# modem stand-in's telnet side at 192.168.14.31, the modem stand-in on a serial port
# (MODEM_PORT, default COM3, at MODEM_SETTINGS, default 115200,8,N,1), both answering from
# MODEM_PROFILE (default airlink), then the program in the PC namespace. Without a DISPLAY it
# starts Xvfb on :99. "./start.sh example" starts the ConnectionPage example instead.
set -e
cd "$(dirname "$0")"
stubs/build.sh >/dev/null
project=src program=src/bin/Debug/net48/ModemDoctorUSB.exe
if [ "$1" = example ]; then
	project=example program=example/bin/Debug/net48/ConnectionPageExample.exe
fi
dotnet build "$project" >/dev/null
export MODEMDOCTOR_PORTS="${MODEMDOCTOR_PORTS:-$(mktemp -d)}"
if [ -z "$DISPLAY" ]; then
	Xvfb :99 >/dev/null 2>&1 &
	xvfb=$!
	export DISPLAY=:99
	echo "Xvfb on $DISPLAY"
fi
stubs/usbnet.sh up
profile="--profile ${MODEM_PROFILE:-airlink}"
ip netns exec mdmodem python3 -u stubs/modem.py --telnet 192.168.14.31 $profile &
telnet=$!
python3 -u stubs/modem.py --serial "${MODEM_PORT:-COM3}" --settings "${MODEM_SETTINGS:-115200,8,N,1}" $profile &
serial=$!
sleep 1
stubs/pc.sh mono "$program" || true
kill $telnet $serial ${xvfb:-}
stubs/usbnet.sh down
