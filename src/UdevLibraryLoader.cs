using Rewired;
using System;

// LIBUDEV WRAPPER

internal static class UdevLibraryLoader {

	private enum UdevBinding {
		None,
		Native,
		Legacy,
		Fallback
	}

	/// <summary>
	/// Written once in the static constructor and never changed afterwards. Every method dispatches
	/// on this value without locking.
	/// </summary>
	private static readonly UdevBinding binding;

	/// <summary>
	/// Probes the bindings in the order Native, Fallback, Legacy, which is not the enum order. The
	/// first binding whose load call returns without throwing wins, even if it returns IntPtr.Zero.
	/// A binding is rejected only when its call throws, for example when the native library or
	/// entry point cannot be resolved.
	/// </summary>
	static UdevLibraryLoader() {
		binding = UdevBinding.None;
		try {
			// The handle only proves the library can be loaded. It is closed at once, and callers
			// open their own through LoadLibrary.
			IntPtr udev = NativeUdevApi.LoadLibrary();
			if (udev != IntPtr.Zero) {
				NativeUdevApi.CloseLibrary(udev);
			}
			binding = UdevBinding.Native;
			return;
		} catch {
		}
		try {
			IntPtr udev2 = FallbackUdevApi.LoadLibrary();
			if (udev2 != IntPtr.Zero) {
				FallbackUdevApi.CloseLibrary(udev2);
			}
			binding = UdevBinding.Fallback;
			return;
		} catch {
		}
		try {
			IntPtr udev3 = LegacyUdevApi.LoadLibrary();
			if (udev3 != IntPtr.Zero) {
				LegacyUdevApi.CloseLibrary(udev3);
			}
			binding = UdevBinding.Legacy;
			return;
		} catch {
		}
		// Leaves binding at None, so every forwarding method below returns its empty default:
		// IntPtr.Zero, -1, or default(NativeUtf8String). Void methods do nothing.
		Logger.Log("Libudev was not found! This is a required dependency.");
	}

	/// <summary>
	/// Does nothing when no binding was found, so closing a zero handle from LoadLibrary is
	/// harmless here.
	/// </summary>
	public static void CloseLibrary(IntPtr handle) {
		switch (binding) {
		case UdevBinding.Native:
			NativeUdevApi.CloseLibrary(handle);
			break;
		case UdevBinding.Legacy:
			LegacyUdevApi.CloseLibrary(handle);
			break;
		case UdevBinding.Fallback:
			FallbackUdevApi.CloseLibrary(handle);
			break;
		}
	}

	/// <summary>
	/// Returns IntPtr.Zero when no binding was found. Callers must check for this before passing
	/// the handle to the other methods.
	/// </summary>
	public static IntPtr LoadLibrary() {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.LoadLibrary();
				}
			}
			else {
				return LegacyUdevApi.LoadLibrary();
			}
		}
		else {
			return NativeUdevApi.LoadLibrary();
		}
		return IntPtr.Zero;
	}

	public static void FlushLibrary(IntPtr handle) {
		switch (binding) {
		case UdevBinding.Native:
			NativeUdevApi.FlushLibrary(handle);
			break;
		case UdevBinding.Legacy:
			LegacyUdevApi.FlushLibrary(handle);
			break;
		case UdevBinding.Fallback:
			FallbackUdevApi.FlushLibrary(handle);
			break;
		}
	}

	public static IntPtr ResolveHandle(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.ResolveHandle(handle);
				}
			}
			else {
				return LegacyUdevApi.ResolveHandle(handle);
			}
		}
		else {
			return NativeUdevApi.ResolveHandle(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Returns -1 when no binding was found. That value cannot be told apart from a -1 returned by
	/// the binding itself.
	/// </summary>
	public static int ReadIntAttribute(IntPtr handle, string attributeName) {
		switch (binding) {
		case UdevBinding.Native:
			return NativeUdevApi.ReadIntAttribute(handle, attributeName);
		case UdevBinding.Legacy:
			return LegacyUdevApi.ReadIntAttribute(handle, attributeName);
		case UdevBinding.Fallback:
			return FallbackUdevApi.ReadIntAttribute(handle, attributeName);
		default:
			return -1;
		}
	}

	public static int ReadIntSymbol(IntPtr handle, string symbolName) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.ReadIntSymbol(handle, symbolName);
				}
			}
			else {
				return LegacyUdevApi.ReadIntSymbol(handle, symbolName);
			}
		}
		else {
			return NativeUdevApi.ReadIntSymbol(handle, symbolName);
		}
		return -1;
	}

	/// <summary>
	/// Returns -1 without a binding, so callers must not use the result directly as a count.
	/// </summary>
	public static int CountDevices(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.CountDevices(handle);
				}
			}
			else {
				return LegacyUdevApi.CountDevices(handle);
			}
		}
		else {
			return NativeUdevApi.CountDevices(handle);
		}
		return -1;
	}

	/// <summary>
	/// Returns IntPtr.Zero without a binding, the same result as a device that has no parent.
	/// </summary>
	public static IntPtr GetParentDevice(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetParentDevice(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetParentDevice(handle);
			}
		}
		else {
			return NativeUdevApi.GetParentDevice(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Does nothing without a binding.
	/// </summary>
	public static void RetainDevice(IntPtr handle) {
		switch (binding) {
		case UdevBinding.Native:
			NativeUdevApi.RetainDevice(handle);
			break;
		case UdevBinding.Legacy:
			LegacyUdevApi.RetainDevice(handle);
			break;
		case UdevBinding.Fallback:
			FallbackUdevApi.RetainDevice(handle);
			break;
		}
	}

	public static IntPtr GetDeviceFromPath(IntPtr handle, string path) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDeviceFromPath(handle, path);
				}
			}
			else {
				return LegacyUdevApi.GetDeviceFromPath(handle, path);
			}
		}
		else {
			return NativeUdevApi.GetDeviceFromPath(handle, path);
		}
		return IntPtr.Zero;
	}

	public static IntPtr GetNextDevice(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetNextDevice(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetNextDevice(handle);
			}
		}
		else {
			return NativeUdevApi.GetNextDevice(handle);
		}
		return IntPtr.Zero;
	}

	public static IntPtr FindDevice(IntPtr enumerator, string subsystem, string propertyValue) {
		return FindDeviceInternal(enumerator, subsystem, propertyValue);
	}

	/// <summary>
	/// Walks the devices that follow the enumerator and returns the first one whose subsystem
	/// matches, ignoring case. If propertyValue is also given, that device's property value must
	/// match too, again ignoring case.
	/// </summary>
	private static IntPtr FindDeviceInternal(IntPtr enumerator, string subsystem, string propertyValue) {
		// A zero enumerator returns IntPtr.Zero before the subsystem check. A zero enumerator with
		// a blank subsystem therefore does not throw.
		if (enumerator == IntPtr.Zero) {
			return IntPtr.Zero;
		}
		// This is the only exception that leaves this method. The check runs outside the try
		// blocks below.
		if (string.IsNullOrEmpty(subsystem)) {
			throw new ArgumentNullException("subsystem cannot be blank.");
		}
		try {
			IntPtr device = enumerator;
			// The enumerator itself is never tested. Testing starts with the first device returned
			// by GetNextDevice, and the loop stops when that call returns IntPtr.Zero.
			while ((device = GetNextDevice(device)) != IntPtr.Zero) {
				// An exception while reading one device skips only that device, and the walk moves
				// on to the next.
				try {
					// Relies on the explicit conversion from NativeUtf8String to string. A device
					// with no subsystem gives an empty or null result and is skipped.
					string deviceSubsystem = (string)GetSubsystemName(device);
					if (!string.IsNullOrEmpty(deviceSubsystem) && subsystem.Equals(deviceSubsystem, StringComparison.OrdinalIgnoreCase)) {
						// A null or empty propertyValue means "any value", so the first device in
						// the subsystem is returned.
						if (string.IsNullOrEmpty(propertyValue)) {
							return device;
						}
						string deviceValue = (string)GetDevicePropertyValue(device);
						// The comparison is called on propertyValue, so a null value read from the
						// device simply fails to match instead of throwing.
						if (propertyValue.Equals(deviceValue, StringComparison.OrdinalIgnoreCase)) {
							return device;
						}
					}
					continue;
				}
				catch {
				}
			}
		} catch {
		}
		return IntPtr.Zero;
	}

	public static NativeUtf8String GetSubsystemName(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetSubsystemName(handle);
				}
			}
			else {
				return LegacyUdevApi.GetSubsystemName(handle);
			}
		}
		else {
			return NativeUdevApi.GetSubsystemName(handle);
		}
		return default(NativeUtf8String);
	}

	public static NativeUtf8String GetDevicePropertyValue(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDevicePropertyValue(handle);
				}
			}
			else {
				return LegacyUdevApi.GetDevicePropertyValue(handle);
			}
		}
		else {
			return NativeUdevApi.GetDevicePropertyValue(handle);
		}
		return default(NativeUtf8String);
	}

	public static NativeUtf8String GetDeviceNode(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current == UdevBinding.Fallback) {
					return FallbackUdevApi.GetDeviceNode(handle);
				}
				return default(NativeUtf8String);
			}
			else {
				return LegacyUdevApi.GetDeviceNode(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceNode(handle);
		}
	}

	public static NativeUtf8String GetDeviceSyspath(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetDeviceSyspath(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetDeviceSyspath(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceSyspath(handle);
		}
		return default(NativeUtf8String);
	}

	/// <summary>
	/// result stays at its default and is returned only when no binding matched.
	/// </summary>
	public static NativeUtf8String GetDeviceSysname(IntPtr handle) {
		NativeUtf8String result = default(NativeUtf8String);
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetDeviceSysname(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetDeviceSysname(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceSysname(handle);
		}
		return result;
	}

	public static NativeUtf8String GetDeviceDevnode(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDeviceDevnode(handle);
				}
			}
			else {
				return LegacyUdevApi.GetDeviceDevnode(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceDevnode(handle);
		}
		return default(NativeUtf8String);
	}

	/// <summary>
	/// Major, minor and devnum all return -1 without a binding, because none of them have a native
	/// result that marks "absent".
	/// </summary>
	public static int GetDeviceMajorNumber(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDeviceMajorNumber(handle);
				}
			}
			else {
				return LegacyUdevApi.GetDeviceMajorNumber(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceMajorNumber(handle);
		}
		return -1;
	}

	/// <summary>
	/// Returns default(NativeUtf8String) without a binding, the same result as a missing attribute.
	/// </summary>
	public static NativeUtf8String GetDeviceSysattr(IntPtr handle, string sysattr) {
		NativeUtf8String result = default(NativeUtf8String);
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetDeviceSysattr(handle, sysattr);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetDeviceSysattr(handle, sysattr);
			}
		}
		else {
			return NativeUdevApi.GetDeviceSysattr(handle, sysattr);
		}
		return result;
	}

	/// <summary>
	/// Returns a NativeUtf8String rather than a device pointer. GetParentDevice is the call that
	/// returns the parent device.
	/// </summary>
	public static NativeUtf8String GetDeviceParent(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current == UdevBinding.Fallback) {
					return FallbackUdevApi.GetDeviceParent(handle);
				}
				return default(NativeUtf8String);
			}
			else {
				return LegacyUdevApi.GetDeviceParent(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceParent(handle);
		}
	}

	/// <summary>
	/// Returns default(NativeUtf8String) without a binding, the same result as a missing property.
	/// </summary>
	public static NativeUtf8String GetDevicePropertyByName(IntPtr handle, string propertyName) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetDevicePropertyByName(handle, propertyName);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetDevicePropertyByName(handle, propertyName);
			}
		}
		else {
			return NativeUdevApi.GetDevicePropertyByName(handle, propertyName);
		}
		return default(NativeUtf8String);
	}

	public static IntPtr GetUdevContext(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetUdevContext(handle);
				}
			}
			else {
				return LegacyUdevApi.GetUdevContext(handle);
			}
		}
		else {
			return NativeUdevApi.GetUdevContext(handle);
		}
		return IntPtr.Zero;
	}

	public static NativeUtf8String GetDeviceTags(IntPtr handle) {
		NativeUtf8String result = default(NativeUtf8String);
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.GetDeviceTags(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.GetDeviceTags(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceTags(handle);
		}
		return result;
	}

	public static IntPtr GetDeviceLink(IntPtr handle, string linkName) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDeviceLink(handle, linkName);
				}
			}
			else {
				return LegacyUdevApi.GetDeviceLink(handle, linkName);
			}
		}
		else {
			return NativeUdevApi.GetDeviceLink(handle, linkName);
		}
		return IntPtr.Zero;
	}

	public static int GetDeviceMinorNumber(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDeviceMinorNumber(handle);
				}
			}
			else {
				return LegacyUdevApi.GetDeviceMinorNumber(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceMinorNumber(handle);
		}
		return -1;
	}

	public static int GetDeviceDevnum(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetDeviceDevnum(handle);
				}
			}
			else {
				return LegacyUdevApi.GetDeviceDevnum(handle);
			}
		}
		else {
			return NativeUdevApi.GetDeviceDevnum(handle);
		}
		return -1;
	}

	public static IntPtr GetParentContext(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.GetParentContext(handle);
				}
			}
			else {
				return LegacyUdevApi.GetParentContext(handle);
			}
		}
		else {
			return NativeUdevApi.GetParentContext(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Returns -1 without a binding. Any other result is whatever status code the chosen binding
	/// returns.
	/// </summary>
	public static int SetDeviceSysattr(IntPtr handle, string sysattr, string value) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.SetDeviceSysattr(handle, sysattr, value);
				}
			}
			else {
				return LegacyUdevApi.SetDeviceSysattr(handle, sysattr, value);
			}
		}
		else {
			return NativeUdevApi.SetDeviceSysattr(handle, sysattr, value);
		}
		return -1;
	}
}
