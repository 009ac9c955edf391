/*
 * Routes libudev operations to one of three API classes (NativeUdevApi, FallbackUdevApi or
 * LegacyUdevApi), which is chosen once when the type is first used. The static constructor tries
 * them in the order Native, Fallback, Legacy by creating and then releasing a udev handle, and
 * keeps the first class whose calls do not throw. If every probe throws, it logs a message and
 * leaves the binding as None. Each public method reads that one field and passes its arguments to
 * the matching class, or returns IntPtr.Zero, -1 or a default NativeUtf8String when there is no
 * binding. FindDevice uses DeviceGetParent, DeviceGetSubsystem and DeviceGetDevtype to climb
 * through a device's ancestors.
 */
using Rewired;
using System;

// LIBUDEV WRAPPER

internal static class UdevLibraryLoader {

	/// <summary>
	/// Names the API class the loader forwards to; None is the state left when all three probes
	/// throw.
	/// </summary>
	private enum UdevBinding {
		None,
		Native,
		Legacy,
		Fallback
	}

	/// <summary>
	/// Assigned only in the static constructor and readonly afterwards, so it never changes once
	/// the type is initialized and every call dispatches on the same value.
	/// </summary>
	private static readonly UdevBinding binding;

	static UdevLibraryLoader() {
		// Set first so the field still reads None if all three probes below fail.
		binding = UdevBinding.None;
		// A probe passes when neither UdevNew nor UdevUnref throws, so a zero handle from UdevNew
		// still selects this binding. Any exception is swallowed and the next class is tried.
		try {
			// The handle only proves the library can be loaded. It is closed at once, and callers
			// open their own through UdevNew.
			IntPtr udev = NativeUdevApi.UdevNew();
			if (udev != IntPtr.Zero) {
				NativeUdevApi.UdevUnref(udev);
			}
			binding = UdevBinding.Native;
			return;
		} catch {
		}
		// Fallback is probed before Legacy, which is not the order of the enum members. If both
		// would work, Fallback is chosen.
		try {
			IntPtr udev2 = FallbackUdevApi.UdevNew();
			if (udev2 != IntPtr.Zero) {
				FallbackUdevApi.UdevUnref(udev2);
			}
			binding = UdevBinding.Fallback;
			return;
		} catch {
		}
		try {
			IntPtr udev3 = LegacyUdevApi.UdevNew();
			if (udev3 != IntPtr.Zero) {
				LegacyUdevApi.UdevUnref(udev3);
			}
			binding = UdevBinding.Legacy;
			return;
		} catch {
		}
		// Reached only when all three probes threw. Initialization still completes with binding
		// None, so later calls return the neutral values below instead of throwing.
		Logger.Log("Libudev was not found! This is a required dependency.");
	}

	/// <summary>
	/// Does nothing when no binding was found, so closing a zero handle from UdevNew is
	/// harmless here.
	/// </summary>
	public static void UdevUnref(IntPtr handle) {
		// With None the switch matches no case and makes no call.
		switch (binding) {
		case UdevBinding.Native:
			NativeUdevApi.UdevUnref(handle);
			break;
		case UdevBinding.Legacy:
			LegacyUdevApi.UdevUnref(handle);
			break;
		case UdevBinding.Fallback:
			FallbackUdevApi.UdevUnref(handle);
			break;
		}
	}

	public static IntPtr UdevNew() {
		// The nested tests send Native, Legacy and Fallback to their classes. None falls through
		// the empty inner block and reaches the IntPtr.Zero return.
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.UdevNew();
				}
			}
			else {
				return LegacyUdevApi.UdevNew();
			}
		}
		else {
			return NativeUdevApi.UdevNew();
		}
		return IntPtr.Zero;
	}

	public static void EnumerateUnref(IntPtr handle) {
		switch (binding) {
		case UdevBinding.Native:
			NativeUdevApi.EnumerateUnref(handle);
			break;
		case UdevBinding.Legacy:
			LegacyUdevApi.EnumerateUnref(handle);
			break;
		case UdevBinding.Fallback:
			FallbackUdevApi.EnumerateUnref(handle);
			break;
		}
	}

	/// <summary>
	/// Takes the context from UdevNew and returns an enumerator handle. EnumerateUnref is the
	/// matching release in this class.
	/// </summary>
	public static IntPtr EnumerateNew(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.EnumerateNew(handle);
				}
			}
			else {
				return LegacyUdevApi.EnumerateNew(handle);
			}
		}
		else {
			return NativeUdevApi.EnumerateNew(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Written as a switch, but its default of -1 matches the no-binding result of the nested-if
	/// forwarders.
	/// </summary>
	public static int EnumerateAddMatchSubsystem(IntPtr handle, string subsystem) {
		switch (binding) {
		case UdevBinding.Native:
			return NativeUdevApi.EnumerateAddMatchSubsystem(handle, subsystem);
		case UdevBinding.Legacy:
			return LegacyUdevApi.EnumerateAddMatchSubsystem(handle, subsystem);
		case UdevBinding.Fallback:
			return FallbackUdevApi.EnumerateAddMatchSubsystem(handle, subsystem);
		default:
			return -1;
		}
	}

	public static int EnumerateAddMatchSysname(IntPtr handle, string sysname) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.EnumerateAddMatchSysname(handle, sysname);
				}
			}
			else {
				return LegacyUdevApi.EnumerateAddMatchSysname(handle, sysname);
			}
		}
		else {
			return NativeUdevApi.EnumerateAddMatchSysname(handle, sysname);
		}
		return -1;
	}

	/// <summary>
	/// libudev expects matches to be added with EnumerateAddMatchSubsystem or
	/// EnumerateAddMatchSysname before this scan. The results are then read through
	/// EnumerateGetListEntry and ListEntryGetNext.
	/// </summary>
	public static int EnumerateScanDevices(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.EnumerateScanDevices(handle);
				}
			}
			else {
				return LegacyUdevApi.EnumerateScanDevices(handle);
			}
		}
		else {
			return NativeUdevApi.EnumerateScanDevices(handle);
		}
		return -1;
	}

	/// <summary>
	/// Returns IntPtr.Zero without a binding, the same result as an empty list.
	/// </summary>
	public static IntPtr EnumerateGetListEntry(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.EnumerateGetListEntry(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.EnumerateGetListEntry(handle);
			}
		}
		else {
			return NativeUdevApi.EnumerateGetListEntry(handle);
		}
		return IntPtr.Zero;
	}

	public static void DeviceUnref(IntPtr handle) {
		switch (binding) {
		case UdevBinding.Native:
			NativeUdevApi.DeviceUnref(handle);
			break;
		case UdevBinding.Legacy:
			LegacyUdevApi.DeviceUnref(handle);
			break;
		case UdevBinding.Fallback:
			FallbackUdevApi.DeviceUnref(handle);
			break;
		}
	}

	/// <summary>
	/// Turns a context and a sysfs path, such as a name read with ListEntryGetName, into a device
	/// handle. Returns IntPtr.Zero under None.
	/// </summary>
	public static IntPtr DeviceNewFromSyspath(IntPtr handle, string syspath) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.DeviceNewFromSyspath(handle, syspath);
				}
			}
			else {
				return LegacyUdevApi.DeviceNewFromSyspath(handle, syspath);
			}
		}
		else {
			return NativeUdevApi.DeviceNewFromSyspath(handle, syspath);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// FindDeviceInternal calls this in a loop. A zero result ends that walk at the top of the
	/// tree, and under None it ends the walk immediately.
	/// </summary>
	public static IntPtr DeviceGetParent(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.DeviceGetParent(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.DeviceGetParent(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetParent(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Thin public entry point; all checks and the parent walk happen in FindDeviceInternal.
	/// </summary>
	public static IntPtr FindDevice(IntPtr child, string subsystem, string devtype) {
		return FindDeviceInternal(child, subsystem, devtype);
	}

	/// <summary>
	/// Walks the parents of the child and returns the first one whose subsystem matches, ignoring
	/// case. If devtype is also given, that parent's devtype must match too, again ignoring case.
	/// </summary>
	private static IntPtr FindDeviceInternal(IntPtr child, string subsystem, string devtype) {
		// A zero child returns IntPtr.Zero before the subsystem check. A zero child with
		// a blank subsystem therefore does not throw.
		if (child == IntPtr.Zero) {
			return IntPtr.Zero;
		}
		if (string.IsNullOrEmpty(subsystem)) {
			// Thrown before the try blocks, so unlike errors during the walk it reaches the
			// caller.
			throw new ArgumentNullException("subsystem cannot be blank.");
		}
		// An exception from DeviceGetParent in the loop condition is caught here and ends the walk
		// with IntPtr.Zero.
		try {
			IntPtr device = child;
			// The child itself is never tested. Testing starts with the first device returned
			// by DeviceGetParent, and the loop stops when that call returns IntPtr.Zero.
			while ((device = DeviceGetParent(device)) != IntPtr.Zero) {
				// An exception while reading one parent's subsystem or devtype is swallowed by the
				// inner catch, and the walk moves on to that parent's own parent.
				try {
					// Relies on the conversion from NativeUtf8String to string. A device
					// with no subsystem gives an empty or null result and is skipped.
					string deviceSubsystem = DeviceGetSubsystem(device);
					// Example with subsystem "usb" and devtype "usb_device": a parent with
					// subsystem "input" is skipped. A parent with "USB" and devtype
					// "usb_interface" passes the subsystem test but fails the devtype test. The
					// next parent, with "usb" and "usb_device", is returned.
					if (!string.IsNullOrEmpty(deviceSubsystem) && subsystem.Equals(deviceSubsystem, StringComparison.OrdinalIgnoreCase)) {
						// A null or empty devtype means "any value", so the first device in
						// the subsystem is returned.
						if (string.IsNullOrEmpty(devtype)) {
							return device;
						}
						string deviceValue = DeviceGetDevtype(device);
						// The comparison is called on devtype, so a null value read from the
						// device simply fails to match instead of throwing.
						if (devtype.Equals(deviceValue, StringComparison.OrdinalIgnoreCase)) {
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
		// Reached when the parents run out, when DeviceGetParent throws, or when there is no
		// binding.
		return IntPtr.Zero;
	}

	/// <summary>
	/// Under None this returns default(NativeUtf8String), and FindDeviceInternal converts that to a
	/// string before testing it for null or empty.
	/// </summary>
	public static NativeUtf8String DeviceGetSubsystem(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.DeviceGetSubsystem(handle);
				}
			}
			else {
				return LegacyUdevApi.DeviceGetSubsystem(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetSubsystem(handle);
		}
		return default(NativeUtf8String);
	}

	public static NativeUtf8String DeviceGetDevtype(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.DeviceGetDevtype(handle);
				}
			}
			else {
				return LegacyUdevApi.DeviceGetDevtype(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetDevtype(handle);
		}
		return default(NativeUtf8String);
	}

	/// <summary>
	/// Same dispatch as the other getters, except that the no-binding return sits inside the
	/// non-Legacy branch instead of after the whole if.
	/// </summary>
	public static NativeUtf8String DeviceGetDevpath(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current == UdevBinding.Fallback) {
					return FallbackUdevApi.DeviceGetDevpath(handle);
				}
				return default(NativeUtf8String);
			}
			else {
				return LegacyUdevApi.DeviceGetDevpath(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetDevpath(handle);
		}
	}

	public static NativeUtf8String DeviceGetSysname(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.DeviceGetSysname(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.DeviceGetSysname(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetSysname(handle);
		}
		return default(NativeUtf8String);
	}

	public static NativeUtf8String DeviceGetSyspath(IntPtr handle) {
		// result is never reassigned, so the final return gives the default value only under None.
		NativeUtf8String result = default(NativeUtf8String);
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.DeviceGetSyspath(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.DeviceGetSyspath(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetSyspath(handle);
		}
		return result;
	}

	public static NativeUtf8String DeviceGetDevnode(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.DeviceGetDevnode(handle);
				}
			}
			else {
				return LegacyUdevApi.DeviceGetDevnode(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetDevnode(handle);
		}
		return default(NativeUtf8String);
	}

	/// <summary>
	/// DeviceGetIsInitialized, MonitorEnableReceiving and MonitorGetFd all return -1 without a
	/// binding, because none of them have a native result that marks "absent".
	/// </summary>
	public static int DeviceGetIsInitialized(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.DeviceGetIsInitialized(handle);
				}
			}
			else {
				return LegacyUdevApi.DeviceGetIsInitialized(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetIsInitialized(handle);
		}
		return -1;
	}

	/// <summary>
	/// The key is passed through unchanged; how property names are matched is up to the active API
	/// class.
	/// </summary>
	public static NativeUtf8String DeviceGetPropertyValue(IntPtr handle, string key) {
		NativeUtf8String result = default(NativeUtf8String);
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.DeviceGetPropertyValue(handle, key);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.DeviceGetPropertyValue(handle, key);
			}
		}
		else {
			return NativeUdevApi.DeviceGetPropertyValue(handle, key);
		}
		return result;
	}

	/// <summary>
	/// Returns a NativeUtf8String rather than a device pointer. DeviceGetParent is the call that
	/// returns the parent device.
	/// </summary>
	public static NativeUtf8String DeviceGetAction(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current == UdevBinding.Fallback) {
					return FallbackUdevApi.DeviceGetAction(handle);
				}
				return default(NativeUtf8String);
			}
			else {
				return LegacyUdevApi.DeviceGetAction(handle);
			}
		}
		else {
			return NativeUdevApi.DeviceGetAction(handle);
		}
	}

	/// <summary>
	/// sysattr is forwarded as given. Under None the default NativeUtf8String comes back, the same
	/// result as the other string getters.
	/// </summary>
	public static NativeUtf8String DeviceGetSysattrValue(IntPtr handle, string sysattr) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.DeviceGetSysattrValue(handle, sysattr);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.DeviceGetSysattrValue(handle, sysattr);
			}
		}
		else {
			return NativeUdevApi.DeviceGetSysattrValue(handle, sysattr);
		}
		return default(NativeUtf8String);
	}

	/// <summary>
	/// Returns IntPtr.Zero under None, which a caller walking a list from EnumerateGetListEntry
	/// sees as the end of that list.
	/// </summary>
	public static IntPtr ListEntryGetNext(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.ListEntryGetNext(handle);
				}
			}
			else {
				return LegacyUdevApi.ListEntryGetNext(handle);
			}
		}
		else {
			return NativeUdevApi.ListEntryGetNext(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Under None the default value held in result is returned without any call.
	/// </summary>
	public static NativeUtf8String ListEntryGetName(IntPtr handle) {
		NativeUtf8String result = default(NativeUtf8String);
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current == UdevBinding.Legacy) {
				return LegacyUdevApi.ListEntryGetName(handle);
			}
			if (current == UdevBinding.Fallback) {
				return FallbackUdevApi.ListEntryGetName(handle);
			}
		}
		else {
			return NativeUdevApi.ListEntryGetName(handle);
		}
		return result;
	}

	/// <summary>
	/// Under None this returns IntPtr.Zero. The monitor methods below then receive a zero handle,
	/// and under None they also return -1 or IntPtr.Zero without making a call.
	/// </summary>
	public static IntPtr MonitorNewFromNetlink(IntPtr handle, string name) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.MonitorNewFromNetlink(handle, name);
				}
			}
			else {
				return LegacyUdevApi.MonitorNewFromNetlink(handle, name);
			}
		}
		else {
			return NativeUdevApi.MonitorNewFromNetlink(handle, name);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// libudev expects filters from MonitorFilterAddMatchSubsystemDevtype to be added before
	/// receiving is enabled.
	/// </summary>
	public static int MonitorEnableReceiving(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.MonitorEnableReceiving(handle);
				}
			}
			else {
				return LegacyUdevApi.MonitorEnableReceiving(handle);
			}
		}
		else {
			return NativeUdevApi.MonitorEnableReceiving(handle);
		}
		return -1;
	}

	/// <summary>
	/// The descriptor comes from the active class. The -1 returned under None lies outside the
	/// range of valid descriptors, which start at 0.
	/// </summary>
	public static int MonitorGetFd(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.MonitorGetFd(handle);
				}
			}
			else {
				return LegacyUdevApi.MonitorGetFd(handle);
			}
		}
		else {
			return NativeUdevApi.MonitorGetFd(handle);
		}
		return -1;
	}

	/// <summary>
	/// Returns IntPtr.Zero under None, the same value the other forwarders use for no device.
	/// </summary>
	public static IntPtr MonitorReceiveDevice(IntPtr handle) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.MonitorReceiveDevice(handle);
				}
			}
			else {
				return LegacyUdevApi.MonitorReceiveDevice(handle);
			}
		}
		else {
			return NativeUdevApi.MonitorReceiveDevice(handle);
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// Both strings are forwarded as given, with no blank check of the kind FindDeviceInternal
	/// makes on subsystem. Returns -1 under None.
	/// </summary>
	public static int MonitorFilterAddMatchSubsystemDevtype(IntPtr handle, string subsystem, string devtype) {
		UdevBinding current = binding;
		if (current != UdevBinding.Native) {
			if (current != UdevBinding.Legacy) {
				if (current != UdevBinding.Fallback) {
				}
				else {
					return FallbackUdevApi.MonitorFilterAddMatchSubsystemDevtype(handle, subsystem, devtype);
				}
			}
			else {
				return LegacyUdevApi.MonitorFilterAddMatchSubsystemDevtype(handle, subsystem, devtype);
			}
		}
		else {
			return NativeUdevApi.MonitorFilterAddMatchSubsystemDevtype(handle, subsystem, devtype);
		}
		return -1;
	}
}
