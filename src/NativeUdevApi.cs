using System;
using System.Runtime.InteropServices;

// LIBUDEV BINDING (libudev.so.1)

internal static class NativeUdevApi {

	private const string Library = "libudev.so.1";

	[DllImport(Library, EntryPoint = "udev_new")]
	public static extern IntPtr LoadLibrary();

	[DllImport(Library, EntryPoint = "udev_unref")]
	public static extern void CloseLibrary(IntPtr udev);

	[DllImport(Library, EntryPoint = "udev_enumerate_new")]
	public static extern IntPtr ResolveHandle(IntPtr udev);

	[DllImport(Library, EntryPoint = "udev_enumerate_unref")]
	public static extern void FlushLibrary(IntPtr enumerate);

	[DllImport(Library, EntryPoint = "udev_enumerate_add_match_subsystem")]
	public static extern int ReadIntAttribute(IntPtr enumerate, string subsystem);

	[DllImport(Library, EntryPoint = "udev_enumerate_add_match_sysname")]
	public static extern int ReadIntSymbol(IntPtr enumerate, string sysname);

	[DllImport(Library, EntryPoint = "udev_enumerate_scan_devices")]
	public static extern int CountDevices(IntPtr enumerate);

	[DllImport(Library, EntryPoint = "udev_enumerate_get_list_entry")]
	public static extern IntPtr GetParentDevice(IntPtr enumerate);

	[DllImport(Library, EntryPoint = "udev_list_entry_get_next")]
	public static extern IntPtr GetUdevContext(IntPtr listEntry);

	[DllImport(Library, EntryPoint = "udev_list_entry_get_name")]
	public static extern NativeUtf8String GetDeviceTags(IntPtr listEntry);

	[DllImport(Library, EntryPoint = "udev_device_new_from_syspath")]
	public static extern IntPtr GetDeviceFromPath(IntPtr udev, string syspath);

	[DllImport(Library, EntryPoint = "udev_device_get_parent")]
	public static extern IntPtr GetNextDevice(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_unref")]
	public static extern void RetainDevice(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_subsystem")]
	public static extern NativeUtf8String GetSubsystemName(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_devtype")]
	public static extern NativeUtf8String GetDevicePropertyValue(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_sysname")]
	public static extern NativeUtf8String GetDeviceSyspath(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_syspath")]
	public static extern NativeUtf8String GetDeviceSysname(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_devpath")]
	public static extern NativeUtf8String GetDeviceNode(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_devnode")]
	public static extern NativeUtf8String GetDeviceDevnode(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_is_initialized")]
	public static extern int GetDeviceMajorNumber(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_device_get_property_value")]
	public static extern NativeUtf8String GetDeviceSysattr(IntPtr device, string key);

	[DllImport(Library, EntryPoint = "udev_device_get_sysattr_value")]
	public static extern NativeUtf8String GetDevicePropertyByName(IntPtr device, string sysattr);

	[DllImport(Library, EntryPoint = "udev_device_get_action")]
	public static extern NativeUtf8String GetDeviceParent(IntPtr device);

	[DllImport(Library, EntryPoint = "udev_monitor_new_from_netlink")]
	public static extern IntPtr GetDeviceLink(IntPtr udev, string name);

	[DllImport(Library, EntryPoint = "udev_monitor_filter_add_match_subsystem_devtype")]
	public static extern int SetDeviceSysattr(IntPtr monitor, string subsystem, string devtype);

	[DllImport(Library, EntryPoint = "udev_monitor_enable_receiving")]
	public static extern int GetDeviceMinorNumber(IntPtr monitor);

	[DllImport(Library, EntryPoint = "udev_monitor_get_fd")]
	public static extern int GetDeviceDevnum(IntPtr monitor);

	[DllImport(Library, EntryPoint = "udev_monitor_receive_device")]
	public static extern IntPtr GetParentContext(IntPtr monitor);
}
