using System;

internal class HardwareIdentifier
{
	public class HardwareStrings
	{
		public string ManufacturerName;

		public string ProductName;

		public string SerialText;

		public string RevisionText;

		public string DescriptionText;

		public string VendorLabel;

		public string CategoryText;

		public string InterfaceText;

		public string DriverText;
	}

	public string DisplayName;

	public readonly HardwareIdentifier.HardwareStrings Descriptor;

	public readonly FeatureOptions Bindings;

	public string ExtraLabel;

	public string IdentitySuffix;

	public string ModelName;

	public string SerialNumber;

	public string IdentityText;

	public string FirmwareTag;

	public string RevisionTag;

	public bool HasOverride;

	public bool IsSimulated;

	public string LocationPath;

	public string ParentKey;

	public string AuxiliaryKey;

	public int ProductId;

	public int VendorId;

	public string Alias;

	public string InstanceKey;

	public string ScopeKey;

	public Rewired.PidVid HidIdentity;

	public Guid HashedId;

	public HardwareIdentifier()
	{
		Descriptor = new HardwareIdentifier.HardwareStrings();
		Bindings = new FeatureOptions();
	}

	public void ComputeIdentity()
	{
		HidIdentity = new Rewired.PidVid((ushort)VendorId, (ushort)ProductId);
		// HashedId depends only on IdentityText, so records that share that text get the same ID.
		HashedId = Rewired.Utils.MiscTools.CreateGuidHashSHA1(IdentityText);
	}

	/// <summary>
	/// Every listed field must match. DisplayName, serial and location are not compared.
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
		if (InstanceKey != other.InstanceKey)
		{
			return false;
		}
		if (IsSimulated != other.IsSimulated)
		{
			return false;
		}
		if (IdentityText != other.IdentityText)
		{
			return false;
		}
		return true;
	}
}
