using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

// C LIBRARY AND EVDEV HELPERS

/// <summary>
/// Sizes of the kernel structures that depend on the machine's word size (x86-64 and arm64 alike).
/// </summary>
internal static class LinuxNativeConstants {
	public static class Sizes {
		/// <summary>
		/// struct ff_effect: 16 bytes of header, then a union that holds a pointer.
		/// </summary>
		public static readonly int Message = IntPtr.Size == 8 ? 48 : 44;
		/// <summary>
		/// struct timeval: two longs.
		/// </summary>
		public static readonly int Timeval = 2 * IntPtr.Size;
	}
}

internal static class HidReportLayout {
	/// <summary>
	/// struct input_event: a timeval, then type, code and value.
	/// </summary>
	public static class InputEvent {
		public static readonly int TypeOffset = LinuxNativeConstants.Sizes.Timeval;
	}
}

internal static class HidNativeApi {
	private const uint IocWrite = 1;
	private const uint IocRead = 2;
	private const uint EvdevType = 'E';
	private const int AbsInfoSize = 24;

	/// <summary>
	/// struct input_event, as read from an event node.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HidOutputReport {
		public IntPtr Seconds;
		public IntPtr Microseconds;
		public ushort Type;
		public ushort Code;
		public int Value;
	}

	private static uint Request(uint direction, uint number, int size) {
		return direction << 30 | (uint)size << 16 | EvdevType << 8 | number;
	}

	/// <summary>
	/// EVIOCGBIT(type, length): the bits of the codes the device reports for an event type.
	/// </summary>
	public static uint GetBitsRequest(int eventType, int length) {
		return Request(IocRead, 0x20 + (uint)eventType, length);
	}

	/// <summary>
	/// EVIOCGABS(code): value, minimum, maximum, fuzz, flat and resolution of an absolute axis.
	/// </summary>
	public static uint GetAbsInfoRequest(int code) {
		return Request(IocRead, 0x40 + (uint)code, AbsInfoSize);
	}

	/// <summary>
	/// EVIOCGKEY(length): the bits of the keys that are down.
	/// </summary>
	public static uint GetKeyStateRequest(int length) {
		return Request(IocRead, 0x18, length);
	}

	/// <summary>
	/// EVIOCSFF: uploads a force feedback effect; the kernel writes the effect's id back.
	/// </summary>
	public static uint UploadEffectRequest() {
		return Request(IocWrite, 0x80, LinuxNativeConstants.Sizes.Message);
	}
}

internal static class HidParserUtility {
	public static readonly int LongSize = IntPtr.Size;

	/// <summary>
	/// Longs needed to hold bit indexes 0 to maxBit.
	/// </summary>
	public static int GetLongCount(int maxBit) {
		return maxBit / (8 * LongSize) + 1;
	}

	/// <summary>
	/// The kernel's bit arrays are arrays of longs; on a little-endian machine bit n is bit n % 8 of
	/// byte n / 8.
	/// </summary>
	public static bool TestBit(int bit, IntPtr bits) {
		return (Marshal.ReadByte(bits, bit / 8) & (1 << (bit % 8))) != 0;
	}
}

internal static class HidNativeInvoker {
	[DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
	public static extern int Ioctl(int fileDescriptor, ulong request, IntPtr argument);
}

internal static class LibC {
	public const int O_RDONLY = 0;
	public const int O_RDWR = 2;
	public const int O_NONBLOCK = 0x800;

	private const int FdSetSize = 128;

	[DllImport("libc", EntryPoint = "open", SetLastError = true)]
	public static extern int Open(string path, int flags);

	[DllImport("libc", EntryPoint = "close", SetLastError = true)]
	public static extern int Close(int fileDescriptor);

	[DllImport("libc", EntryPoint = "read", SetLastError = true)]
	private static extern IntPtr read(int fileDescriptor, IntPtr buffer, IntPtr count);

	[DllImport("libc", EntryPoint = "write", SetLastError = true)]
	private static extern IntPtr write(int fileDescriptor, IntPtr buffer, IntPtr count);

	[DllImport("libc", EntryPoint = "select", SetLastError = true)]
	public static extern int Select(int count, IntPtr readSet, IntPtr writeSet, IntPtr exceptSet, IntPtr timeout);

	/// <summary>
	/// Returns the bytes read, or -1 (for example when a non-blocking node has nothing pending).
	/// </summary>
	public static int Read(int fileDescriptor, IntPtr buffer, int count) {
		return (int)read(fileDescriptor, buffer, (IntPtr)count);
	}

	public static int Write(int fileDescriptor, IntPtr buffer, int count) {
		return (int)write(fileDescriptor, buffer, (IntPtr)count);
	}

	/// <summary>
	/// An fd_set: one bit for each of the descriptors 0 to 1023.
	/// </summary>
	public static NativeBuffer CreateFdSet() {
		return new NativeBuffer(FdSetSize);
	}

	public static void FdZero(NativeBuffer set) {
		for (int i = 0; i < set.Length; i++) {
			set[i] = 0;
		}
	}

	public static void FdSet(int fileDescriptor, NativeBuffer set) {
		set[fileDescriptor / 8] |= (byte)(1 << (fileDescriptor % 8));
	}

	public static bool FdIsSet(int fileDescriptor, NativeBuffer set) {
		return (set[fileDescriptor / 8] & (1 << (fileDescriptor % 8))) != 0;
	}
}
