#!/usr/bin/env python3
"""Stand-in for an AirLink / Sierra Wireless modem, for running Modem Doctor USB here.

It is not a modem: it answers the AT commands the program sends, from a small profile
file, and prints every command it receives.

Serial side (--serial COMn): makes a pty and links it as COMn in the ports folder
(--ports, else $MODEMDOCTOR_PORTS). It answers only while the port's line settings,
read from the pty, match its own (--settings, for example 9600,7,E,1), as a real
line gives only garbage at the wrong settings. Closing the port (the Win32 stand-in
discards the queues) is taken as the hang-up that ends pass-through.

Telnet side (--telnet ADDRESS): listens on port 2332, sends the banner, takes the
password line (--password), skips telnet IAC sequences and ends on AT*TQUIT. After
a wrong password every command gets ERROR.

Replies go out in one write: the echo (ATE1), then "\\r\\n<reply>\\r\\n\\r\\nOK\\r\\n", or
ERROR for a command the profile does not know.
"""
import argparse, fcntl, os, pty, re, select, socket, struct, termios, threading

HERE = os.path.dirname(os.path.abspath(__file__))
BAUDS = {getattr(termios, "B%d" % b): b for b in (300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400)}
CMSPAR = 0o10000000000
PASSTHRU_ATI1 = "Manufacturer: Sierra Wireless\r\nModel: EV-DO module"


def say(*words):
    print(*words, flush=True)


def load_profile(name):
    """[COMMAND] opens a reply; the lines up to the next [COMMAND] are the reply."""
    path = name if os.path.isfile(name) else os.path.join(HERE, "profiles", name + ".txt")
    replies, command = {}, None
    with open(path) as f:
        for line in f.read().splitlines():
            if line.startswith("#"):
                continue
            if line.startswith("[") and line.endswith("]"):
                command = line[1:-1].upper()
                replies[command] = []
            elif command is not None and line:
                replies[command].append(line)
    return {c: "\r\n".join(lines) for c, lines in replies.items()}


class Session:
    """One line of talk: echo and pass-through state, and the replies."""

    def __init__(self, profile, where):
        self.profile, self.where = profile, where
        self.echo, self.passthru, self.refused = True, False, False

    def answer(self, command):
        """Returns the bytes to send for one command line, or None to close."""
        upper = command.upper()
        say(self.where() + ":", command)
        if self.refused:
            return self.reply(command, None)
        if upper == "AT*TQUIT":
            return None
        m = re.fullmatch(r"AT(Z|(?:E[01]|Q[01]|V[01])*)", upper)
        if m:
            e = re.search(r"E([01])", upper)
            reply = ""
            if e:
                self.echo = e.group(1) == "1"
        elif upper == "AT*RESETCFG":
            say(self.where() + ": configuration reset")
            reply = ""
        elif upper == "AT\\APASSTHRU":
            self.passthru = True
            say(self.where() + ": pass-through on")
            reply = ""
        elif upper == "ATI1" and self.passthru:
            reply = PASSTHRU_ATI1
        elif upper.startswith("AT*TELNETTIMEOUT="):
            reply = ""
        else:
            reply = self.profile.get(upper)
        return self.reply(command, reply)

    def reply(self, command, reply):
        text = command + "\r" if self.echo else ""
        if reply is None:
            text += "\r\nERROR\r\n"
        elif reply:
            text += "\r\n" + reply + "\r\n\r\nOK\r\n"
        else:
            text += "\r\nOK\r\n"
        return text.encode("ascii")

    def hang_up(self):
        if self.passthru:
            say(self.where() + ": hang-up, pass-through off")
        self.passthru, self.echo = False, True


def line_settings(fd):
    iflag, oflag, cflag, lflag, ispeed, ospeed, cc = termios.tcgetattr(fd)
    # A pty keeps CS8 without PARENB whatever is set, so 7-bit data shows as ISTRIP and
    # parity as INPCK there (the Win32 stand-in sets both).
    bits = {termios.CS5: 5, termios.CS6: 6, termios.CS7: 7, termios.CS8: 8}[cflag & termios.CSIZE]
    if bits == 8 and iflag & termios.ISTRIP:
        bits = 7
    parity = "N"
    if cflag & termios.PARENB or iflag & termios.INPCK:
        parity = ("S" if cflag & CMSPAR else "E") if not cflag & termios.PARODD else ("M" if cflag & CMSPAR else "O")
    stop = "2" if cflag & termios.CSTOPB else "1"
    return "%s,%d,%s,%s" % (BAUDS.get(ospeed, ospeed), bits, parity, stop)


def serve_serial(args, profile):
    master, slave = pty.openpty()
    link = os.path.join(args.ports, args.serial)
    if os.path.lexists(link):
        os.unlink(link)
    os.symlink(os.ttyname(slave), link)
    os.close(slave)
    fcntl.ioctl(master, termios.TIOCPKT, struct.pack("i", 1))
    say("serial: %s at %s, profile %s" % (link, args.settings, args.profile))
    heard = [args.settings]
    session = Session(profile, lambda: "serial %s %s" % (args.serial, heard[0]))
    pending = b""
    while True:
        ready, _, _ = select.select([master], [], [], 0.5)
        if not ready:
            continue
        try:
            data = os.read(master, 4096)
        except OSError:  # nobody has the port open
            select.select([], [], [], 0.02)
            continue
        if not data:
            continue
        if data[0] != 0:  # a control packet: the port was closed and its queues discarded
            if data[0] & (termios.TIOCPKT_FLUSHREAD | termios.TIOCPKT_FLUSHWRITE):
                pending = b""
                session.hang_up()
            continue
        heard[0] = line_settings(master)
        pending += data[1:]
        while b"\r" in pending:
            line, pending = pending.split(b"\r", 1)
            command = line.replace(b"\n", b"").decode("ascii", "replace").strip()
            if not command:
                continue
            if heard[0] != args.settings:
                say("serial %s %s: ignored %s" % (args.serial, heard[0], command))
                continue
            out = session.answer(command)
            if out:
                os.write(master, out)


def telnet_client(conn, peer, args, profile):
    session = Session(profile, lambda: "telnet %s" % peer)
    conn.sendall(b"\r\nAirLink AT Command Interpreter\r\n")
    pending, logged_in = b"", False
    try:
        while True:
            data = conn.recv(4096)
            if not data:
                break
            i = 0
            while i < len(data):  # telnet IAC sequences are skipped
                if data[i] == 255 and i + 1 < len(data):
                    i += 3 if 251 <= data[i + 1] <= 254 else 2
                    continue
                pending += data[i:i + 1]
                i += 1
            while b"\r" in pending:
                line, pending = pending.split(b"\r", 1)
                text = line.replace(b"\n", b"").decode("ascii", "replace").strip()
                if not logged_in:
                    logged_in = True
                    session.refused = text != args.password
                    say("telnet %s: password %s %s" % (peer, text, "refused" if session.refused else "accepted"))
                    continue
                if not text:
                    continue
                out = session.answer(text)
                if out is None:
                    say("telnet %s: closed" % peer)
                    return
                conn.sendall(out)
    except OSError:
        pass
    finally:
        conn.close()


def serve_telnet(args, profile):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind((args.telnet, 2332))
    server.listen(4)
    say("telnet: listening on %s:2332, profile %s" % (args.telnet, args.profile))
    while True:
        conn, peer = server.accept()
        threading.Thread(target=telnet_client, args=(conn, peer[0], args, profile), daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--serial", help="port name to link in the ports folder, e.g. COM3")
    parser.add_argument("--ports", default=os.environ.get("MODEMDOCTOR_PORTS", ""))
    parser.add_argument("--settings", default="115200,8,N,1", help="line settings it answers at")
    parser.add_argument("--telnet", help="address to listen on, port 2332")
    parser.add_argument("--password", default="12345")
    parser.add_argument("--profile", default="airlink", help="airlink, sb555, wavecom or a file")
    args = parser.parse_args()
    profile = load_profile(args.profile)
    threads = []
    if args.telnet:
        threads.append(threading.Thread(target=serve_telnet, args=(args, profile), daemon=True))
    if args.serial:
        threads.append(threading.Thread(target=serve_serial, args=(args, profile), daemon=True))
    if not threads:
        parser.error("give --serial, --telnet or both")
    for t in threads:
        t.start()
    for t in threads:
        t.join()


if __name__ == "__main__":
    main()
