using System.Collections.Generic;

/// <summary>
/// Vendor and product pairs that device enumeration leaves out. None is listed.
/// </summary>
internal static class ExcludedDevices {

	private static HashSet<uint> devices;

	public static void Initialize() {
		if(devices == null) devices = new HashSet<uint>();
	}

	public static bool IsExcluded(ushort productId, ushort vendorId) {
		return devices.Contains((uint)vendorId << 16 | productId);
	}
}
