#!/bin/sh
# Stand-in for a modem on USB/Net: two network namespaces joined by a veth pair.
#   mdpc     the PC: usb0 ("AirLink USB Net", 192.168.14.100/24, default route via the
#            modem) and eth1 ("Office LAN", 198.51.100.10/24), a second adapter.
#   mdmodem  the modem: 192.168.14.31 (and the far end of eth1), where modem.py --telnet 192.168.14.31 listens.
# The program runs in mdpc (ip netns exec mdpc ...). Needs root.
# Usage: stubs/usbnet.sh up | down
set -e
case "$1" in
up)
	"$0" down
	ip netns add mdpc
	ip netns add mdmodem
	ip link add usb0 netns mdpc type veth peer name eth0 netns mdmodem
	ip link add eth1 netns mdpc type veth peer name lan0 netns mdmodem
	ip -n mdpc link set usb0 alias "AirLink USB Net"
	ip -n mdpc link set eth1 alias "Office LAN"
	ip -n mdpc addr add 192.168.14.100/24 dev usb0
	ip -n mdpc addr add 198.51.100.10/24 dev eth1
	ip -n mdmodem addr add 192.168.14.31/24 dev eth0
	for l in lo usb0 eth1; do ip -n mdpc link set "$l" up; done
	for l in lo eth0 lan0; do ip -n mdmodem link set "$l" up; done
	ip -n mdpc route add default via 192.168.14.31 dev usb0
	;;
down)
	ip netns del mdpc 2>/dev/null || true
	ip netns del mdmodem 2>/dev/null || true
	;;
*)
	echo "usage: $0 up|down" >&2
	exit 2
	;;
esac
