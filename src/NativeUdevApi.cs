/*
 * Binds libudev's C functions by name for use from .NET. The context makes enumerators and
 * monitors, enumerators list syspaths, and syspaths become device handles whose properties,
 * attributes and actions are read as native strings. Each IntPtr handle must be released with the
 * matching unref. The library loads on the first call, and a missing one throws
 * DllNotFoundException there.
 */
using System;
using System.Runtime.InteropServices;

// LIBUDEV BINDING (libudev.so.1)

internal static class NativeUdevApi {

	/// <summary>
	/// Loaded under exactly this versioned name, so no unversioned libudev.so link is needed.
	/// </summary>
	private const string Library = "libudev.so.1";

	[DllImport(Library, EntryPoint = "udev_new")]
	public static extern IntPtr UdevNew();

	[DllImport(Library, EntryPoint = "udev_unref")]
	public static extern void UdevUnref(IntPtr udev);

	[DllImport(Library, EntryPoint = "udev_enumerate_new")]
	public static extern IntPtr EnumerateNew(IntPtr udev);

	[DllImport(Library, EntryPoint = "udev_enumerate_unref")]
	public static extern void EnumerateUnref(IntPtr enumerate);

	[DllImport(Library, EntryPoint = "udev_enumerate_add_match_subsystem")]
	public static extern int EnumerateAddMatchSubsystem(IntPtr enumerate, string subsystem);

	[DllImport(Library, EntryPoint = "udev_enumerate_add_match_sysname")]
	public static extern int EnumerateAddMatchSysname(IntPtr enumerate, string sysname);

	[DllImport(Library, EntryPoint = "udev_enumerate_scan_devices")]
	public static extern int EnumerateScanDevices(IntPtr enumerate);

	[DllImport(Library, EntryPoint = "udev_enumerate_get_list_entry")]
	public static extern IntPtr EnumerateGetListEntry(IntPtr enumerate);

	[DllImport(Library, EntryPoint = "udev_list_entry_get_next")]
	public static extern IntPtr ListEntryGetNext(IntPtr listEntry);

	[DllImport(Library, EntryPoint = "udev_list_entry_get_name")]
	public static extern NativeUtf8String ListEntryGetName(IntPtr listEntry);

	[DllImport(Library, EntryPoint = "udev_device_new_from_syspath")]
	public static extern IntPtr DeviceNewFromSyspath(IntPtr udev, string syspath);

	[DllImport(Library, EntryPoint = "udev_device_get_parent")]
	public static extern IntPtr DeviceGetParent(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_unref")]
	public static extern void DeviceUnref(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_subsystem")]
	public static extern NativeUtf8String DeviceGetSubsystem(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_devtype")]
	public static extern NativeUtf8String DeviceGetDevtype(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_sysname")]
	public static extern NativeUtf8String DeviceGetSysname(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_syspath")]
	public static extern NativeUtf8String DeviceGetSyspath(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_devpath")]
	public static extern NativeUtf8String DeviceGetDevpath(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_devnode")]
	public static extern NativeUtf8String DeviceGetDevnode(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_is_initialized")]
	public static extern int DeviceGetIsInitialized(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_property_value")]
	public static extern NativeUtf8String DeviceGetPropertyValue(IntPtr device, string key);

	[DllImport(Library, EntryPoint = "udev_device_get_sysattr_value")]
	public static extern NativeUtf8String DeviceGetSysattrValue(IntPtr device, string sysattr);

	[DllImport(Library, EntryPoint = "udev_device_get_action")]
	public static extern NativeUtf8String DeviceGetAction(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_monitor_new_from_netlink")]
	public static extern IntPtr MonitorNewFromNetlink(IntPtr udev, string name);

	[DllImport(Library, EntryPoint = "udev_monitor_filter_add_match_subsystem_devtype")]
	public static extern int MonitorFilterAddMatchSubsystemDevtype(IntPtr monitor, string subsystem, string devtype);

	[DllImport(Library, EntryPoint = "udev_monitor_enable_receiving")]
	public static extern int MonitorEnableReceiving(IntPtr monitor);

	[DllImport(Library, EntryPoint = "udev_monitor_get_fd")]
	public static extern int MonitorGetFd(IntPtr monitor);

	[DllImport(Library, EntryPoint = "udev_monitor_receive_device")]
	public static extern IntPtr MonitorReceiveDevice(IntPtr monitor);
}
