using System;
using Rewired;

internal enum JoystickKind {
	Standard,
	Unknown,
	Wheel,
	Gamepad
}

/// <summary>
/// What the input manager reads of a device to describe it and drive it.
/// </summary>
internal interface HardwareJoystick : IDisposable {
	Guid DeviceGuid { get; }
	string ProductName { get; }
	string SystemDeviceName { get; }
	PidVid PidVid { get; }
	int ProductId { get; }
	int ProductVersion { get; }
	JoystickKind InputSourceType { get; }
	bool IsBluetoothDevice { get; }
	bool SupportsVibration { get; }
	int VibrationMotorCount { get; }
	Controller.Extension Extension { get; }
	void Acquire();
	void Unacquire();
	void Update(UpdateLoopType updateLoop);
	void UpdateFinished();
	void SetVibration(int motorIndex, float motorLevel, bool stopOthers);
	void StopVibration();
}

/// <summary>
/// A device's elements and their values.
/// </summary>
internal interface IHardwareJoystick {
	int PlayerIndex { get; }
	int AxisCount { get; }
	int ButtonCount { get; }
	int HatCount { get; }
	bool HasPressedInput { get; }
	InputSource Source { get; }
	float GetAxisValue(int index);
	bool GetButtonValue(int index);
	int GetHatValue(int index);
}
