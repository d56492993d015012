namespace FormularModul
{
	public class FormularTools
	{
		public static readonly bool bExportDataSets;
		public static readonly bool bVendorForms;
		public static readonly bool bOverrideForms;
		/// <summary>
		/// Modul, Maske and SubMaske bits together: 0x7F000000 | 0xFF0000 | 0xFC00.
		/// </summary>
		public const int FormularBits = 0x7ffffc00;
		public const int MaskeBits = 16711680;
		public const int ModulBits = 2130706432;
		public const int SubMaskeBits = 64512;
		/// <summary>
		/// Low 10 bits; VendorMask 512 is the top one, VendorVarBits the lower 9.
		/// </summary>
		public const int VarianteBits = 1023;
		public const int VendorMask = 512;
		public const int VendorVarBits = 511;
	}
}
