/*
 * Gives managed code the Win32 calls for opening a COM port as a file, applying its state, queue
 * sizes, timeouts and event mask, and doing overlapped reads, writes and event waits. DCB,
 * COMMTIMEOUTS, OVERLAPPED and COMMPROP use sequential layout to match their native structs, so
 * they can be passed by reference or filled through out parameters. The calls that take an
 * overlapped operation take it as an IntPtr, so the caller must pass a pointer to memory that
 * stays fixed until the operation completes.
 */
using System;
using System.Runtime.InteropServices;

namespace ModemDoctorUSB {
    /// <summary>
    /// The kernel32 serial communications API that SerialPort calls.
    /// </summary>
    internal class Win32Com {

		// CreateFile
		internal const uint GENERIC_READ = 0x80000000;
		internal const uint GENERIC_WRITE = 0x40000000;
		internal const uint OPEN_EXISTING = 3;
		/// <summary>
		/// Same value as GENERIC_WRITE, but it belongs in the flags argument of CreateFile, not the
		/// access argument.
		/// </summary>
		internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
		/// <summary>
		/// CreateFile reports failure with this handle value, -1, not with zero.
		/// </summary>
		internal const int  INVALID_HANDLE_VALUE = -1;

		// GetLastError
		internal const int  ERROR_IO_PENDING = 997;

		// SetCommMask and WaitCommEvent
		internal const uint EV_RXCHAR = 0x0001;
		internal const uint EV_TXEMPTY = 0x0004;
		internal const uint EV_CTS = 0x0008;
		internal const uint EV_DSR = 0x0010;
		internal const uint EV_RLSD = 0x0020;
		internal const uint EV_BREAK = 0x0040;
		internal const uint EV_ERR = 0x0080;
		internal const uint EV_RING = 0x0100;

		// GetCommModemStatus
		internal const uint MS_CTS_ON = 0x0010;
		internal const uint MS_DSR_ON = 0x0020;

		// EscapeCommFunction
		internal const uint SETDTR = 5;
		internal const uint CLRDTR = 6;

		/// <summary>
		/// The ANSI entry point, so the port name is marshalled as single-byte characters; Win32
		/// opens ports above COM9 only through the "\\.\" form of the name.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi, EntryPoint="CreateFileA")]
		internal static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool GetCommModemStatus(IntPtr hFile, out uint lpModemStat);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool GetCommProperties(IntPtr hFile, out COMMPROP cp);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool SetCommState(IntPtr hFile, [In] ref DCB lpDCB);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool SetCommTimeouts(IntPtr hFile, [In] ref COMMTIMEOUTS lpCommTimeouts);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool SetCommMask(IntPtr hFile, uint dwEvtMask);

		/// <summary>
		/// The event mask is an IntPtr rather than out uint because, with overlapped I/O, the
		/// system writes it when the event occurs, after the call has returned.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool WaitCommEvent(IntPtr hFile, IntPtr lpEvtMask, IntPtr lpOverlapped);

		/// <summary>
		/// [Out] makes the marshaller copy the bytes the driver wrote back into the array; the byte
		/// count can be less than the number asked for.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead,
			out uint nNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite,
			out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool CancelIo(IntPtr hFile);

		/// <summary>
		/// With bWait true it blocks until the operation ends; with false it returns false at once
		/// while the operation is still running.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped,
			out uint lpNumberOfBytesTransferred, bool bWait);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool EscapeCommFunction(IntPtr hFile, uint dwFunc);

		[StructLayout(LayoutKind.Sequential)]
		internal struct DCB {
			internal int DCBlength;
			internal int BaudRate;
			/// <summary>
			/// The DCB bit fields, fBinary in bit 0 up to fAbortOnError in bit 14.
			/// </summary>
			internal int PackedValues;
			internal short wReserved;
			internal short XonLim;
			internal short XoffLim;
			internal byte ByteSize;
			internal byte Parity;
			internal byte StopBits;
			internal byte XonChar;
			internal byte XoffChar;
			internal byte ErrorChar;
			internal byte EofChar;
			internal byte EvtChar;
			internal short wReserved1;

			/// <summary>
			/// Packs the bit fields. dtr and rts take the DCB line control codes (0 off, 1 on,
			/// 2 handshake). Binary mode is always on, as Win32 requires.
			/// </summary>
			internal void init(bool parity, bool outCTS, bool outDSR, int dtr, bool inDSR, bool txc, bool xOut,
				bool xIn, int rts) {
				// 28 is the byte size of this struct: three ints (12), three shorts (6), eight
				// bytes (8) and a final short (2).
				DCBlength = 28;
				PackedValues = 0x0001;                  // fBinary
				if (parity) PackedValues |= 0x0002;     // fParity
				if (outCTS) PackedValues |= 0x0004;     // fOutxCtsFlow
				if (outDSR) PackedValues |= 0x0008;     // fOutxDsrFlow
				// The mask keeps the field to two bits: dtr 2 (handshake) gives 0x20, and an
				// out-of-range value such as 5 becomes 1 instead of spilling into fDsrSensitivity.
				PackedValues |= (dtr & 3) << 4;         // fDtrControl
				if (inDSR) PackedValues |= 0x0040;      // fDsrSensitivity
				if (txc) PackedValues |= 0x0080;        // fTXContinueOnXoff
				if (xOut) PackedValues |= 0x0100;       // fOutX
				if (xIn) PackedValues |= 0x0200;        // fInX
				// rts 2 gives 0x2000; bits 10, 11 and 14 (fErrorChar, fNull, fAbortOnError) are
				// left clear.
				PackedValues |= (rts & 3) << 12;        // fRtsControl
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct COMMTIMEOUTS {
			/// <summary>
			/// A read's total timeout is the multiplier times the bytes requested plus the
			/// constant; an interval of MAXDWORD with both read totals zero makes ReadFile return
			/// at once with whatever is buffered.
			/// </summary>
			internal uint ReadIntervalTimeout;
			internal uint ReadTotalTimeoutMultiplier;
			internal uint ReadTotalTimeoutConstant;
			internal uint WriteTotalTimeoutMultiplier;
			internal uint WriteTotalTimeoutConstant;
		}

		/// <summary>
		/// Internal and InternalHigh belong to the driver and are never set here. They are fixed
		/// buffers, sized as in the x86 process this program is built for, so that a caller need
		/// only fill Offset, OffsetHigh and hEvent.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal unsafe struct OVERLAPPED {
			internal fixed uint Internal[1];
			internal fixed uint InternalHigh[1];
			/// <summary>
			/// A serial port has no file position, so Offset and OffsetHigh are left at zero.
			/// </summary>
			internal uint Offset;
			internal uint OffsetHigh;
			internal IntPtr hEvent;
		}

		/// <summary>
		/// Unicode makes wcProvChar a two-byte WCHAR, as the native struct's last field is.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		internal struct COMMPROP {
			internal ushort wPacketLength;
			internal ushort wPacketVersion;
			internal uint dwServiceMask;
			internal uint dwReserved1;
			/// <summary>
			/// A maximum queue size of zero means the provider imposes no maximum.
			/// </summary>
			internal uint dwMaxTxQueue;
			internal uint dwMaxRxQueue;
			internal uint dwMaxBaud;
			internal uint dwProvSubType;
			internal uint dwProvCapabilities;
			internal uint dwSettableParams;
			internal uint dwSettableBaud;
			internal ushort wSettableData;
			internal ushort wSettableStopParity;
			internal uint dwCurrentTxQueue;
			internal uint dwCurrentRxQueue;
			internal uint dwProvSpec1;
			internal uint dwProvSpec2;
			internal char wcProvChar;
		}
	}
}
