#!/bin/sh
# Runs a command on the PC side of the USB/Net namespaces (stubs/usbnet.sh) with the stand-ins:
# the Win32 comm API (LD_PRELOAD), the IP Helper API (LD_LIBRARY_PATH), WMI (MONO_PATH), and
# the program's modem address pointed at the modem stand-in. Needs root.
build="$(cd "$(dirname "$0")" && pwd)/build"
exec ip netns exec mdpc env MODEMDOCTOR_MODEM_ADDRESS=192.168.14.31 LD_PRELOAD="$build/libwin32com.so" \
	LD_LIBRARY_PATH="$build" MONO_PATH="$build" "$@"
