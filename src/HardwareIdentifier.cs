/*
 * Describes one input device: its paths, names, bus, ids and capability text. From these it
 * derives the identity the input manager reports, a vendor and product pair and a GUID hashed from
 * Path. Capabilities and Bindings are made once in the constructor and are readonly, so callers
 * fill their fields in place.
 */
using System;

internal class HardwareIdentifier
{
	public class HardwareStrings
	{
		public string Abs;

		public string Ev;

		public string Ff;

		public string Key;

		public string Led;

		public string Msc;

		public string Rel;

		public string Snd;

		public string Sw;
	}

	public string InputDevpath;

	public readonly HardwareIdentifier.HardwareStrings Capabilities;

	public readonly FeatureOptions Bindings;

	public string Devpath;

	public string Version;

	public string Syspath;

	public string Devnode;

	public string Path;

	public string Devtype;

	public string Name;

	public bool IsInitialized;

	public bool IsBluetooth;

	public string Bustype;

	public string BluetoothAddress;

	public string Sysname;

	public int ProductId;

	public int VendorId;

	public string Manufacturer;

	public string ProductName;

	public string Serial;

	public Rewired.PidVid PidVid;

	public Guid DeviceGuid;

	public HardwareIdentifier()
	{
		Capabilities = new HardwareIdentifier.HardwareStrings();
		Bindings = new FeatureOptions();
	}

	/// <summary>
	/// Must run after VendorId, ProductId and Path are set; until then PidVid and DeviceGuid keep
	/// their default values.
	/// </summary>
	public void ComputeIdentity()
	{
		// The casts keep only the low 16 bits of each id, so a VendorId of 0x1045E reaches PidVid
		// as 0x045E.
		PidVid = new Rewired.PidVid((ushort)VendorId, (ushort)ProductId);
		// DeviceGuid depends only on Path, so records that share that path get the same ID.
		DeviceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(Path);
	}

	/// <summary>
	/// Every listed field must match. InputDevpath, Serial and Bustype are not compared.
	/// </summary>
	public bool IsSameDevice(HardwareIdentifier other)
	{
		if (other == null)
		{
			return false;
		}
		if (ProductId != other.ProductId)
		{
			return false;
		}
		if (VendorId != other.VendorId)
		{
			return false;
		}
		if (ProductName != other.ProductName)
		{
			return false;
		}
		if (IsBluetooth != other.IsBluetooth)
		{
			return false;
		}
		if (Path != other.Path)
		{
			return false;
		}
		return true;
	}
}
