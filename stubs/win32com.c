/*
 * Stand-in for the Win32 serial communications API of kernel32.dll, for running
 * Modem Doctor USB under Mono on Linux. It is not Windows: it maps the calls that
 * SerialPort makes onto termios. Mono looks kernel32.dll up in its own process,
 * so this library is loaded with LD_PRELOAD.
 *
 * A port name COMn, or \\.\COMn, is the entry COMn in the folder named by the
 * environment variable MODEMDOCTOR_PORTS (usually a link to a pty or tty). As on
 * Windows, a bare COMn above COM9 is not found. A port is opened exclusively
 * (flock), so a port held by another program fails to open, as share mode 0 does.
 * Closing a port discards what is queued (tcflush), which the modem stand-in
 * takes as the hang-up that dropping DTR makes on a real line.
 * Overlapped I/O completes at once: WaitCommEvent waits in short slices until data
 * is queued or CancelIo / CloseHandle ends it. Error codes are Win32's, in errno,
 * where Mono takes them for Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND      2
#define ERROR_ACCESS_DENIED       5
#define ERROR_INVALID_HANDLE      6
#define ERROR_GEN_FAILURE        31
#define ERROR_INVALID_PARAMETER  87
#define ERROR_OPERATION_ABORTED 995

#define EV_RXCHAR 0x0001
#define MS_CTS_ON 0x0010
#define MS_DSR_ON 0x0020
#define MS_RING_ON 0x0040
#define MS_RLSD_ON 0x0080
#define SETDTR 5
#define CLRDTR 6

#define MAX_PORTS 1024
#define HANDLE_BASE 0x1000

typedef struct {
	DWORD DCBlength, BaudRate, flags;
	uint16_t wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits;
	char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	uint16_t wReserved1;
} DCB;

typedef struct {
	uint16_t wPacketLength, wPacketVersion;
	DWORD dwServiceMask, dwReserved1, dwMaxTxQueue, dwMaxRxQueue, dwMaxBaud, dwProvSubType,
		dwProvCapabilities, dwSettableParams, dwSettableBaud;
	uint16_t wSettableData, wSettableStopParity;
	DWORD dwCurrentTxQueue, dwCurrentRxQueue, dwProvSpec1, dwProvSpec2;
	uint16_t wcProvChar[1];
} COMMPROP;

/* Per open port: bumped by CancelIo and CloseHandle, so a waiting WaitCommEvent ends. */
static volatile unsigned generation[MAX_PORTS];
static volatile unsigned char is_port[MAX_PORTS];

static BOOL fail(int code)
{
	errno = code;
	return 0;
}

static int port_fd(HANDLE h)
{
	intptr_t fd = (intptr_t)h - HANDLE_BASE;
	return (fd >= 0 && fd < MAX_PORTS && is_port[fd]) ? (int)fd : -1;
}

HANDLE CreateFileA(const char *name, DWORD access, DWORD share, void *security, DWORD disposition,
	DWORD flags, HANDLE template_file)
{
	const char *dir = getenv("MODEMDOCTOR_PORTS");
	char path[4096];
	int fd, prefixed = strncmp(name, "\\\\.\\", 4) == 0;
	if (prefixed)
		name += 4;
	if (strncmp(name, "COM", 3) != 0 || strlen(name) < 4 || strspn(name + 3, "0123456789") != strlen(name + 3)
		|| (!prefixed && atoi(name + 3) > 9) || dir == NULL) {
		errno = ERROR_FILE_NOT_FOUND;
		return (HANDLE)(intptr_t)-1;
	}
	snprintf(path, sizeof path, "%s/%s", dir, name);
	fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (fd < 0 || fd >= MAX_PORTS) {
		if (fd >= 0)
			close(fd);
		errno = ERROR_FILE_NOT_FOUND;
		return (HANDLE)(intptr_t)-1;
	}
	if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
		close(fd);
		errno = ERROR_ACCESS_DENIED;
		return (HANDLE)(intptr_t)-1;
	}
	is_port[fd] = 1;
	return (HANDLE)(intptr_t)(fd + HANDLE_BASE);
}

BOOL CloseHandle(HANDLE h)
{
	int fd = port_fd(h);
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	generation[fd]++;
	is_port[fd] = 0;
	tcflush(fd, TCIOFLUSH);
	close(fd);
	return 1;
}

BOOL CancelIo(HANDLE h)
{
	int fd = port_fd(h);
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	generation[fd]++;
	return 1;
}

BOOL GetOverlappedResult(HANDLE h, void *overlapped, DWORD *count, BOOL wait)
{
	/* Nothing is left pending here, so there is nothing to wait for; counts are not kept. */
	*count = 0;
	return port_fd(h) < 0 ? fail(ERROR_INVALID_HANDLE) : 1;
}

BOOL GetCommModemStatus(HANDLE h, DWORD *status)
{
	int fd = port_fd(h), lines;
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	if (ioctl(fd, TIOCMGET, &lines) != 0) {
		/* A pty has no modem lines: report CTS and DSR on, as a null-modem cable does. */
		*status = MS_CTS_ON | MS_DSR_ON;
		return 1;
	}
	*status = ((lines & TIOCM_CTS) ? MS_CTS_ON : 0) | ((lines & TIOCM_DSR) ? MS_DSR_ON : 0)
		| ((lines & TIOCM_RI) ? MS_RING_ON : 0) | ((lines & TIOCM_CD) ? MS_RLSD_ON : 0);
	return 1;
}

BOOL SetupComm(HANDLE h, DWORD in_queue, DWORD out_queue)
{
	return port_fd(h) < 0 ? fail(ERROR_INVALID_HANDLE) : 1;
}

BOOL GetCommProperties(HANDLE h, COMMPROP *props)
{
	if (port_fd(h) < 0)
		return fail(ERROR_INVALID_HANDLE);
	memset(props, 0, sizeof *props);
	props->wPacketLength = sizeof *props;
	props->dwCurrentRxQueue = props->dwCurrentTxQueue = 4096;
	return 1;
}

static speed_t speed_of(DWORD baud)
{
	switch (baud) {
	case 300: return B300;
	case 600: return B600;
	case 1200: return B1200;
	case 2400: return B2400;
	case 4800: return B4800;
	case 9600: return B9600;
	case 19200: return B19200;
	case 38400: return B38400;
	case 57600: return B57600;
	case 115200: return B115200;
	case 230400: return B230400;
	default: return 0;
	}
}

BOOL SetCommState(HANDLE h, DCB *dcb)
{
	struct termios t;
	static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
	static const tcflag_t parities[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR };
	int fd = port_fd(h), dtr = TIOCM_DTR;
	speed_t speed = speed_of(dcb->BaudRate);
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	if (speed == 0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
		return fail(ERROR_INVALID_PARAMETER);
	if (tcgetattr(fd, &t) != 0)
		return fail(ERROR_GEN_FAILURE);
	cfmakeraw(&t);
	t.c_iflag &= ~(INPCK | IXOFF | IXANY);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
	t.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5] | parities[dcb->Parity];
	if (dcb->StopBits != 0)
		t.c_cflag |= CSTOPB;
	/* Linux forces a pty to CS8 without PARENB, so 7-bit data also strips the 8th bit
	   (ISTRIP) and parity also asks for parity checks (INPCK): both stay on a pty, and the
	   modem stand-in reads the line settings from them. */
	if (dcb->ByteSize < 8)
		t.c_iflag |= ISTRIP;
	if (dcb->Parity != 0 || (dcb->flags & 0x0002))                   /* fParity */
		t.c_iflag |= INPCK;
	if ((dcb->flags & 0x0004) || ((dcb->flags >> 12) & 3) == 2)      /* fOutxCtsFlow, RTS handshake */
		t.c_cflag |= CRTSCTS;
	if (dcb->flags & 0x0100)                                         /* fOutX */
		t.c_iflag |= IXON;
	if (dcb->flags & 0x0200)                                         /* fInX */
		t.c_iflag |= IXOFF;
	t.c_cc[VSTART] = dcb->XonChar;
	t.c_cc[VSTOP] = dcb->XoffChar;
	cfsetispeed(&t, speed);
	cfsetospeed(&t, speed);
	/* The ioctl, not tcsetattr: on a pty the C library reads the settings back and reports
	   EINVAL when only CSIZE or PARENB were asked for again and the pty kept CS8 without
	   PARENB, while Windows takes the same DCB any number of times. */
	if (ioctl(fd, TCSETS, &t) != 0)
		return fail(ERROR_GEN_FAILURE);
	ioctl(fd, ((dcb->flags >> 4) & 3) ? TIOCMBIS : TIOCMBIC, &dtr); /* fDtrControl; a pty has no DTR */
	return 1;
}

BOOL SetCommTimeouts(HANDLE h, void *timeouts)
{
	/* Reads here always return what is queued at once, as the timeouts SerialPort sets ask. */
	return port_fd(h) < 0 ? fail(ERROR_INVALID_HANDLE) : 1;
}

BOOL SetCommMask(HANDLE h, DWORD mask)
{
	return port_fd(h) < 0 ? fail(ERROR_INVALID_HANDLE) : 1;
}

BOOL WaitCommEvent(HANDLE h, DWORD *mask, void *overlapped)
{
	int fd = port_fd(h);
	unsigned start;
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	start = generation[fd];
	while (generation[fd] == start) {
		struct pollfd p = { fd, POLLIN, 0 };
		if (poll(&p, 1, 20) > 0) {
			if ((p.revents & POLLIN) && !(p.revents & POLLHUP)) {
				*mask = EV_RXCHAR;
				return 1;
			}
			usleep(20000); /* hung up: nothing to read until the other side comes back */
		}
	}
	return fail(ERROR_OPERATION_ABORTED);
}

BOOL ReadFile(HANDLE h, void *buffer, DWORD size, DWORD *count, void *overlapped)
{
	int fd = port_fd(h);
	ssize_t n;
	*count = 0;
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	n = read(fd, buffer, size);
	if (n < 0 && errno != EAGAIN && errno != EIO)
		return fail(ERROR_GEN_FAILURE);
	*count = n > 0 ? (DWORD)n : 0;
	return 1;
}

BOOL WriteFile(HANDLE h, const void *buffer, DWORD size, DWORD *count, void *overlapped)
{
	int fd = port_fd(h);
	DWORD done = 0;
	*count = 0;
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	while (done < size) {
		ssize_t n = write(fd, (const char *)buffer + done, size - done);
		if (n > 0) {
			done += n;
		} else if (n < 0 && errno == EAGAIN) {
			struct pollfd p = { fd, POLLOUT, 0 };
			poll(&p, 1, 100);
		} else {
			*count = done;
			return fail(ERROR_GEN_FAILURE);
		}
	}
	*count = done;
	return 1;
}

BOOL EscapeCommFunction(HANDLE h, DWORD function)
{
	int fd = port_fd(h), dtr = TIOCM_DTR;
	if (fd < 0)
		return fail(ERROR_INVALID_HANDLE);
	if (function == SETDTR || function == CLRDTR)
		ioctl(fd, function == SETDTR ? TIOCMBIS : TIOCMBIC, &dtr); /* a pty has no DTR */
	return 1;
}
