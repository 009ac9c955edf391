/*
 * Base class of a joystick device. Its constructor opens the node at the identifier's Path without
 * blocking, read-write if it can and read-only otherwise, asks the kernel whether the device has
 * rumble, and then calls the subclass's Initialize. Acquire reopens a closed node, while Unacquire
 * and Dispose close it. The descriptor is -1 while closed, which subclasses see through
 * IsDeviceOpen before reading. Identity properties pass straight through to the
 * HardwareIdentifier.
 */
using System;
using Rewired;
using Rewired.Utils.Classes.Data;

/// <summary>
/// An evdev device: the event node that udev found, opened for reading and, where allowed, for
/// force feedback.
/// </summary>
internal abstract class JoystickDevice : HardwareJoystick, IDisposable {

	protected const int EV_FF = 21;
	internal const int FF_RUMBLE = 80;

	private readonly HardwareIdentifier identifier;
	private readonly int productVersion;
	private readonly bool supportsVibration;
	private int fileDescriptor = -1;

	protected readonly int vendorId;
	protected readonly int productId;
	protected readonly int leftRightMotorCount;
	protected bool VibrationChanged;

	protected int FileDescriptor { get { return fileDescriptor; } }

	protected bool IsDeviceOpen { get { return fileDescriptor >= 0; } }

	public Guid DeviceGuid { get { return identifier.DeviceGuid; } }

	public string ProductName { get { return identifier.ProductName; } }

	public string SystemDeviceName { get { return identifier.Name; } }

	public PidVid PidVid { get { return identifier.PidVid; } }

	public int ProductId { get { return identifier.ProductId; } }

	public int ProductVersion { get { return productVersion; } }

	public abstract JoystickKind InputSourceType { get; }

	public bool IsBluetoothDevice { get { return identifier.IsBluetooth; } }

	public bool SupportsVibration { get { return supportsVibration; } }

	public int VibrationMotorCount { get { return leftRightMotorCount; } }

	public Controller.Extension Extension { get { return null; } }

	protected JoystickDevice(HardwareIdentifier identifier) {
		this.identifier = identifier;
		vendorId = identifier.VendorId;
		productId = identifier.ProductId;
		// The version is udev's hex text, e.g. "0111" gives 273; a missing one leaves 0.
		try {
			productVersion = Convert.ToInt32(identifier.Version, 16);
		} catch {
		}
		// The order matters: HasRumble needs the descriptor that Open sets, and Initialize runs
		// last, so a subclass finds the descriptor and the vibration fields already set. Because
		// Initialize runs inside this constructor, a subclass's field initializers have run but
		// its constructor body has not.
		Open();
		supportsVibration = HasRumble();
		// Two motors when rumble is reported, none otherwise.
		leftRightMotorCount = supportsVibration ? 2 : 0;
		Initialize();
	}

	protected abstract void Initialize();

	public abstract void Update(UpdateLoopType updateLoop);

	public abstract void UpdateFinished();

	public abstract void SetVibration(int motorIndex, float motorLevel, bool stopOthers);

	public abstract void StopVibration();

	public bool Matches(HardwareIdentifier other) {
		return identifier.IsSameDevice(other);
	}

	public void Acquire() {
		if(!IsDeviceOpen) Open();
	}

	public void Unacquire() {
		Close();
	}

	private void Open() {
		fileDescriptor = LibC.Open(identifier.Path, LibC.O_RDWR | LibC.O_NONBLOCK);
		// Without write access the device is still read; only force feedback is lost.
		if(fileDescriptor < 0) fileDescriptor = LibC.Open(identifier.Path, LibC.O_RDONLY | LibC.O_NONBLOCK);
	}

	private void Close() {
		if(!IsDeviceOpen) return;
		LibC.Close(fileDescriptor);
		fileDescriptor = -1;
	}

	private bool HasRumble() {
		// GetLongCount(127) gives 127 / 64 + 1 = 2 longs on a 64-bit machine, which is 16 bytes
		// and covers every force feedback code up to 127, FF_RUMBLE's 80 included. If the node
		// failed to open, the ioctl on -1 fails and the device reports no vibration.
		var bits = new NativeBuffer(HidParserUtility.GetLongCount(127) * HidParserUtility.LongSize);
		if(HidNativeInvoker.Ioctl(fileDescriptor, HidNativeApi.GetBitsRequest(EV_FF, bits.Length), bits) < 0) return false;
		return HidParserUtility.TestBit(FF_RUMBLE, bits);
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing) {
		Close();
	}
}
