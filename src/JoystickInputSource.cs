using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;

/// <summary>
/// The input source of the Linux input manager: the udev watcher and the devices it keeps.
/// </summary>
internal class JoystickInputSource : IInputSource, IDisposable {

	private LinuxGamepadWatcher watcher;

	public event Action DeviceChangedEvent;

	/// <summary>
	/// Only joysticks are handled here; with handleJoysticks false no watcher is made and the
	/// source holds no devices.
	/// </summary>
	public JoystickInputSource(UpdateLoopType updateLoop, bool handleJoysticks, bool handleUnifiedMouse, bool handleUnifiedKeyboard, bool useCustomDrivers) {
		if(!handleJoysticks) return;
		watcher = new LinuxGamepadWatcher();
		watcher.DeviceChanged += OnDeviceChanged;
	}

	private void OnDeviceChanged() {
		if(DeviceChangedEvent != null) DeviceChangedEvent();
	}

	/// <summary>
	/// Handles the udev events that the monitor thread queued, on the caller's thread.
	/// </summary>
	public void Update() {
		if(watcher != null) watcher.ProcessEvents();
	}

	public void UpdateDevices(UpdateLoopType updateLoop) {
		if(watcher == null) return;
		foreach(HardwareJoystick device in watcher.GetJoysticks()) {
			device.Update(updateLoop);
		}
	}

	public void UpdateFinished() {
		if(watcher == null) return;
		foreach(HardwareJoystick device in watcher.GetJoysticks()) {
			device.UpdateFinished();
		}
	}

	public IList<T> GetJoysticks<T>() {
		var list = new List<T>();
		if(watcher == null) return list;
		foreach(IHardwareJoystick joystick in watcher.GetJoysticks()) {
			if(joystick is T) list.Add((T)joystick);
		}
		return list;
	}

	public void Dispose() {
		if(watcher == null) return;
		watcher.DeviceChanged -= OnDeviceChanged;
		watcher.Dispose();
		watcher = null;
	}
}
