/*
 * Wraps an open Linux input device as a joystick. Initialize asks the device which key, absolute
 * and relative codes it reports, builds button, axis and hat sources for them, and indexes each
 * kind by raw code. Each frame, Update passes the loop type to the buttons, calls Receive, and
 * sends any pending force-feedback change; UpdateFinished then clears the per-frame button flags.
 * SetVibration and SetRumble write motor levels into one shared report, which DoVibrationOutput
 * uploads as an effect and then starts with a play event. Initialize must run before Update,
 * because it creates the element arrays and buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class DeviceFilter : JoystickDevice, IDisposable, HardwareJoystick, IHardwareJoystick {

	/// <summary>
	/// Taken from the static counter, so the first device gets 0 and the next gets 1. PlayerIndex
	/// returns it.
	/// </summary>
	private int _joystickId;                 // sequential id assigned on creation

	/// <summary>
	/// Set only by DetectElements, and only when all three capability queries succeed.
	/// </summary>
	private bool _initialized;                   // has this Controller finished initialization?
	private int _buttonCount;
	private int _axisCount;
	private int _hatCount;
	private int _zeroSourceCount;
	private AxisInput[] _axes;
	private ButtonSource[] _buttons;
	private StickAngleSource[] _hats;
	private ZeroInputSource _zeroInputSource;
	private Dictionary<int, AxisInput> _rawAxesById;					// cached dictionary for quick access by raw index
	private Dictionary<int, ButtonSource> _rawButtonsById;				// cached dictionary for quick access by raw index
	private Dictionary<int, StickAngleSource> _rawHatsById;					// cached dictionary for quick access by raw index
	/// <summary>
	/// Latched to true by HasPressedInput and never cleared.
	/// </summary>
	private bool hasUserBeenInControl;             // has the user done anything at all since this Controller was created?
	/// <summary>
	/// Scratch record reused by every CheckRawAxisState call, so it always holds the info for the
	/// last axis code queried.
	/// </summary>
	private NativeRecordHandle _absInfo;
	/// <summary>
	/// Decode reads byte code/8 of this buffer, so the highest button code, 767, lands in byte 95.
	/// </summary>
	private NativeBuffer _inputBuffer;                   // key state bits
	private HidNativeApi.HidOutputReport[] _outputReports;
	private int _outputReportsByteLength;
	private int _outputReportByteLength;
	private NativeBuffer _outputBuffer;
	private ExtendedMessageBuffer vibrationReport;
	/// <summary>
	/// Shared by all instances and advanced once per constructed device.
	/// </summary>
	private static int _nextJoystickId;
	private bool _disposed;

	/// <summary>
	/// True only after a successful detection that found at least one button, axis or hat.
	/// </summary>
	public bool IsConnected {
		get {
			if(!_initialized) return false;
			if(HasElements)
				return true;
			return false;
		}
	}

	public int ButtonCount { get { return _buttonCount; } }

	public int AxisCount { get { return _axisCount; } }

	public int HatCount { get { return _hatCount; } }

	public override JoystickKind InputSourceType { get { return JoystickKind.Standard; } }

	/// <summary>
	/// Post-increment: returns the current value, then advances the counter.
	/// </summary>
	private static int NextJoystickId { get { return _nextJoystickId++; } }

	public DeviceFilter(HardwareIdentifier deviceInfo) : base(deviceInfo) {
		_joystickId = NextJoystickId;
	}

	/// <summary>
	/// The buffers are created before DetectElements because it reads key state into _inputBuffer.
	/// If nothing is detected, the method returns early and the lookup dictionaries stay null.
	/// </summary>
	protected override void Initialize() {
		_absInfo = new NativeRecordHandle();

		_inputBuffer = new NativeBuffer(768);
		_outputReports = new HidNativeApi.HidOutputReport[32];
		_outputReportsByteLength = _outputReports.Length * Marshal.SizeOf(typeof(HidNativeApi.HidOutputReport));
		_outputReportByteLength = Marshal.SizeOf(typeof(HidNativeApi.HidOutputReport));
		DetectElements();

		if(!IsConnected) return;

		// The three button loops in DetectElements cover separate code ranges, so each button code
		// is added only once.
		if(_buttonCount > 0) {
			_rawButtonsById = new Dictionary<int, ButtonSource>();
			for(int i = 0; i < _buttonCount; i++) {
				_rawButtonsById.Add(_buttons[i].KeyCode, _buttons[i]);
			}
		}
		if(_axisCount > 0) {
			_rawAxesById = new Dictionary<int, AxisInput>();
			for(int i = 0; i < _axisCount; i++) {
				_rawAxesById.Add(_axes[i].KeyCode, _axes[i]);
			}
		}
		if(_hatCount > 0) {
			_rawHatsById = new Dictionary<int, StickAngleSource>();
			for(int i = 0; i < _hatCount; i++) {
				_rawHatsById.Add(_hats[i].KeyCode, _hats[i]);
			}
		}

		// Vibration buffers exist only on supported devices; SetVibration and SetRumble check the
		// same flag before touching them.
		if(!SupportsVibration) return;

		vibrationReport = new ExtendedMessageBuffer();
		_outputBuffer = new NativeBuffer(Marshal.SizeOf(typeof(HidNativeApi.HidOutputReport)));
	}

	/// <summary>
	/// Loop type first, then Receive, then output, so button state for this loop is set up before
	/// new input arrives.
	/// </summary>
	public override void Update(UpdateLoopType updateLoop) {
		for(var i = 0; i < _buttonCount; i++) {
			_buttons[i].ChangeUpdateLoop(updateLoop);
		}

		Receive();

		// The flag is cleared even if DoVibrationOutput returned early because the device was
		// closed.
		if(VibrationChanged) {
			DoVibrationOutput();
			VibrationChanged = false;
		}
	}

	public override void UpdateFinished() {
		for(int i = 0; i < _buttonCount; i++) {
			_buttons[i].ResetWasTrueThisFrame();
		}
	}

	/// <summary>
	/// Only motor indexes 0 up to leftRightMotorCount-1 are accepted. The level is clamped to 0..1
	/// and scaled to 16 bits: 0.5 gives 32767 (32767.5 truncated), and 2.0 gives 65535. With
	/// stopOthers, both motors are zeroed first and then only the chosen one is set.
	/// </summary>
	public override void SetVibration(int motorIndex, float motorLevel, bool stopOthers) {
		if(motorIndex < 0) return;
		if(motorIndex >= leftRightMotorCount)  return;
		if(!SupportsVibration) return;

		if(stopOthers) {
			vibrationReport.WeakMagnitude = 0;
			vibrationReport.StrongMagnitude = 0;
		}

		ushort vibration = (ushort)(MathTools.Clamp01(motorLevel) * 65535.0f);

		switch(motorIndex) {
			case 0:
				// Motor 0 goes in StrongMagnitude, the heavy motor; motor 1 goes in WeakMagnitude,
				// the light one. SetRumble fills the two the other way round.
				vibrationReport.StrongMagnitude = vibration;
				break;
			case 1:
				vibrationReport.WeakMagnitude = vibration;
				break;
		}

		VibrationChanged = true;
	}

	/// <summary>
	/// Both levels are clamped and scaled like SetVibration; for example, (1, 0) gives
	/// StrongMagnitude 0 and WeakMagnitude 65535. Output waits for the next Update.
	/// </summary>
	public void SetRumble(float heavyMotorLevel, float lightMotorLevel) {
		if(!SupportsVibration) return;
		vibrationReport.StrongMagnitude = (ushort)(MathTools.Clamp01(lightMotorLevel) * 65535.0f);
		vibrationReport.WeakMagnitude = (ushort)(MathTools.Clamp01(heavyMotorLevel) * 65535.0f);
		VibrationChanged = true;
	}

	/// <summary>
	/// Zero on both motors; the change is sent on the next Update.
	/// </summary>
	public override void StopVibration() {
		SetRumble(0.0f, 0.0f);
	}

	private void DoVibrationOutput() {
		if(!IsDeviceOpen) return;
		// The effect is uploaded before the play event is written, since that event names it by
		// outputReport.EffectId.
		DoDoubleMotorVibrationOutput(vibrationReport);
		ConfigureVibrationOutputReport(vibrationReport);
	}

	/// <summary>
	/// Hands the report to the device through the upload-effect ioctl; a null report sends nothing.
	/// </summary>
	private void DoDoubleMotorVibrationOutput(MessageBuffer outputReport) {
		if(outputReport == null) return;
		HidNativeInvoker.Ioctl(FileDescriptor, HidNativeApi.UploadEffectRequest(), outputReport);
	}

	/// <summary>
	/// Writes the event type, then the effect id 2 bytes later, then the value 1 after that, and
	/// sends the whole buffer to the device's file descriptor.
	/// </summary>
	private void ConfigureVibrationOutputReport(MessageBuffer outputReport) {
		int offset = HidReportLayout.InputEvent.TypeOffset;
		_outputBuffer.Write((ushort)EV_FF, offset);
		offset += 2;
		_outputBuffer.Write((ushort)outputReport.EffectId, offset);
		offset += 2;
		_outputBuffer.Write(1, offset); // start playback
		LibC.Write(FileDescriptor, (IntPtr)_outputBuffer, _outputBuffer.Length);
	}

	public int PlayerIndex { get { return _joystickId; } }

	public bool HasElements {
		get {
			if(_buttonCount > 0) return true;
			if(_axisCount > 0) return true;
			if(_hatCount > 0) return true;
			return false;
		}
	}

	public InputSource Source { get { return InputSource.Linux; } }

	/// <summary>
	/// Once any axis, button or hat reports activation, the result latches to true and later calls
	/// skip the scans.
	/// </summary>
	public bool HasPressedInput {
		get {
			if(hasUserBeenInControl) return true;
			for(int i = 0; i < _axisCount; i++) {
				if(_axes[i].Activated) {
					hasUserBeenInControl = true;
					return true;
				}
			}
			for(int i = 0; i < _buttonCount; i++) {
				if(_buttons[i].Activated) {
					hasUserBeenInControl = true;
					return true;
				}
			}
			for(int i = 0; i < _hatCount; i++) {
				if(_hats[i].Activated) {
					hasUserBeenInControl = true;
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Out-of-range indexes return neutral values: 0 here, 0 for the raw value, false for buttons
	/// and -1 for hats.
	/// </summary>
	public float GetAxisValue(int index) {
		if(index < 0 || index >= _axisCount) return 0f;
		return _axes[index].AxisValue;
	}

	public int GetAxisRawValue(int index) {
		if(index < 0 || index >= _axisCount) return 0;
		return _axes[index].CurrentState;
	}

	public bool GetButtonValue(int index) {
		if(index < 0 || index >= _buttonCount) return false;
		return _buttons[index].Pressed;
	}

	public int GetHatValue(int index) {
		if(index < 0 || index >= _hatCount) return -1;
		return _hats[index].Angle;
	}

	/// <summary>
	/// The bitmasks are sized to hold key codes up to 767, absolute codes up to 63 and relative
	/// codes up to 15. They are unmanaged memory, freed in the finally block even if a query
	/// throws. If any query fails, the lists stay empty and _initialized stays false.
	/// </summary>
	private void DetectElements() {
		int keyLongCount = HidParserUtility.GetLongCount(767);
		int absLongCount = HidParserUtility.GetLongCount(63);
		int relLongCount = HidParserUtility.GetLongCount(15);
		int keyBitsSize = keyLongCount * HidParserUtility.LongSize;
		int absBitsSize = absLongCount * HidParserUtility.LongSize;
		int relBitsSize = relLongCount * HidParserUtility.LongSize;
		IntPtr keyBits = Marshal.AllocHGlobal(keyBitsSize);
		IntPtr absBits = Marshal.AllocHGlobal(absBitsSize);
		IntPtr relBits = Marshal.AllocHGlobal(relBitsSize);
		var axes = new List<AxisInput>();
		var buttons = new List<ButtonSource>();
		var hats = new List<StickAngleSource>();

		ReadKeyState(_inputBuffer);
		try {
			if(HidNativeInvoker.Ioctl(FileDescriptor, HidNativeApi.GetBitsRequest(EV_KEY, keyBitsSize), keyBits) >= 0 &&
				HidNativeInvoker.Ioctl(FileDescriptor, HidNativeApi.GetBitsRequest(EV_ABS, absBitsSize), absBits) >= 0 &&
				HidNativeInvoker.Ioctl(FileDescriptor, HidNativeApi.GetBitsRequest(EV_REL, relBitsSize), relBits) >= 0) {

				// Joystick and gamepad buttons first, then misc buttons, then keys
				for(int code = 288; code <= 767; code++) {
					if(HidParserUtility.TestBit(code, keyBits)) {
						buttons.Add(new ButtonSource(code, Decode(code, _inputBuffer)));
					}
				}
				for(int code = 256; code < 288; code++) {
					if(HidParserUtility.TestBit(code, keyBits)) {
						buttons.Add(new ButtonSource(code, Decode(code, _inputBuffer)));
					}
				}
				for(int code = 0; code < 256; code++) {
					if(HidParserUtility.TestBit(code, keyBits)) {
						buttons.Add(new ButtonSource(code, Decode(code, _inputBuffer)));
					}
				}

				// Absolute axes, skipping the hat axes
				for(int code = 0; code <= 46; code++) {
					// Jumps to ABS_HAT3Y, and the loop increment then moves to the code after it,
					// so every hat axis code is left for the hat loop.
					if(code == ABS_HAT0X) {
						code = ABS_HAT3Y;
						continue;
					}
					if(!HidParserUtility.TestBit(code, absBits) || !CheckRawAxisState(code, _absInfo)) continue;
					axes.Add(AxisInput.CreateAbsolute(code, _absInfo));
				}

				// Relative axes
				for(int code = 0; code <= 15; code++) {
					if(HidParserUtility.TestBit(code, relBits)) {
						axes.Add(GetRelativeAxisOrRegularAxis(code));
					}
				}

				// Hats as axis pairs
				for(int code = ABS_HAT0X; code <= ABS_HAT3Y; code += 2) {
					// A pair is skipped only when neither the X nor the Y bit is set. It is kept
					// only if both axis-info queries succeed.
					if(!HidParserUtility.TestBit(code, absBits) && !HidParserUtility.TestBit(code + 1, absBits)) continue;
					if(!CheckRawAxisState(code, _absInfo)) continue;
					var xInfo = new NativeRecord((IntPtr)_absInfo);
					if(CheckRawAxisState(code + 1, _absInfo)) {
						hats.Add(new StickAngleSource(code, code + 1, xInfo, _absInfo));
					}
				}

				// A relative X or Y axis (codes 0 or 1) adds the single zero-input source counted
				// in _zeroSourceCount.
				if(HidParserUtility.TestBit(0, relBits) || HidParserUtility.TestBit(1, relBits)) {
					_zeroInputSource = new ZeroInputSource();
				}

				_initialized = true;
			}
		} finally {
			if(keyBits != IntPtr.Zero) Marshal.FreeHGlobal(keyBits);
			if(absBits != IntPtr.Zero) Marshal.FreeHGlobal(absBits);
			if(relBits != IntPtr.Zero) Marshal.FreeHGlobal(relBits);
		}

		// These run even when detection failed, leaving every count at 0, so the per-element loops
		// in Update and UpdateFinished run zero times.
		_buttons = buttons.ToArray();
		_axes = axes.ToArray();
		_hats = hats.ToArray();
		_buttonCount = _buttons.Length;
		_axisCount = _axes.Length;
		_hatCount = _hats.Length;
		_zeroSourceCount = _zeroInputSource == null ? 0 : 1;
	}

	/// <summary>
	/// Reads current device values for absolute axes, hats and buttons, all stamped with one
	/// realTime. Relative axes are not touched.
	/// </summary>
	private void SnapshotState() {
		float t = ReInput.realTime;
		for(int i = 0; i < _axisCount; i++) {
			if(!_axes[i].Settings.IsAbsolute || !CheckRawAxisState(_axes[i].KeyCode, _absInfo)) continue;
			_absInfo.Refresh();
			_axes[i].ResetState(_absInfo.Value, t);
		}
		for(int i = 0; i < _hatCount; i++) {
			if(CheckRawAxisState(_hats[i].KeyCode, _absInfo)) {
				_absInfo.Refresh();
				_hats[i].UpdateAxis(_absInfo.Value, 0, t);
			}
			if(CheckRawAxisState(_hats[i].KeyCodeY, _absInfo)) {
				_hats[i].UpdateAxis(_absInfo.Value, 1, t);
			}
		}
		ReadKeyState(_inputBuffer);
		for(int i = 0; i < _buttonCount; i++) {
			_buttons[i].UpdateValue(Decode(_buttons[i].KeyCode, _inputBuffer), t);
		}
	}

	// Input utilities

	private bool CheckRawAxisState(int rawIndex, NativeRecordHandle absInfo) {
		int result = HidNativeInvoker.Ioctl(FileDescriptor, HidNativeApi.GetAbsInfoRequest(rawIndex), absInfo);
		absInfo.Refresh();
		return result >= 0;
	}

	/// <summary>
	/// Fills the buffer with one bit per key code; the result is false when the ioctl returns a
	/// negative value.
	/// </summary>
	private bool ReadKeyState(NativeBuffer buffer) {
		int result = HidNativeInvoker.Ioctl(FileDescriptor, HidNativeApi.GetKeyStateRequest(buffer.Length), buffer);
		if(result < 0) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Code 289 reads byte 36 with mask 1 &lt;&lt; 1 = 2, giving 1 when that bit is set and 0
	/// otherwise.
	/// </summary>
	private int Decode(int rawIndex, NativeBuffer arr) {
		int bytePos = rawIndex / 8;
		int bitPos = rawIndex % 8;
		return (arr[bytePos] & (1 << bitPos)) > 0 ? 1 : 0;
	}

	/// <summary>
	/// For devices listed as needing it, a relative axis becomes a timed axis using that device's
	/// range and event timeout; any other relative axis gets the default axis.
	/// </summary>
	private AxisInput GetRelativeAxisOrRegularAxis(int rawIndex) {
		if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)vendorId, (ushort)productId, (string)null) &&
			rawIndex >= 0 && rawIndex <= 15) {
			float timeout = Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)vendorId, (ushort)productId, (string)null);
			int min, center, max;
			Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)vendorId, (ushort)productId, out min, out center, out max);
			return AxisInput.CreateTimed(rawIndex,
				new RangeConfig(min, max, center, timeout)
			);
		} else {
		  return AxisInput.CreateDefault(rawIndex);
		}
	}

	/// <summary>
	/// The finalizer passes false, so only the guarded base cleanup runs.
	/// </summary>
	~DeviceFilter() {
		Dispose(false);
	}

	protected override void Dispose(bool disposing) {
		// Repeated calls do nothing after the first.
		if(_disposed) return;
		base.Dispose(disposing);
		_disposed = true;
	}

	/// <summary>
	/// Support is decided only by the special-device list, matching on vendor and product id.
	/// </summary>
	public static bool IsSupportedDevice(ushort vendorId, ushort productId) {
		return Rewired.HID.SpecialDevices.IsSupportedSpecialDevice(vendorId, productId, (string)null);
	}
}
