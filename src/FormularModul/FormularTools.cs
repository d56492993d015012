/*
 * Holds form-related flags and bit masks that split an int into module, mask, submask and variant
 * ranges.
 */
namespace FormularModul
{
	public class FormularTools
	{
		public static readonly bool bExportDataSets;
		public static readonly bool bVendorForms;
		public static readonly bool bOverrideForms;
		/// <summary>
		/// Modul, Maske and SubMaske bits together.
		/// </summary>
		public const int FormularBits = ModulBits | MaskeBits | SubMaskeBits;
		public const int MaskeBits = 0xFF0000;
		public const int ModulBits = 0x7F000000;
		public const int SubMaskeBits = 0xFC00;
		/// <summary>
		/// 512 | 511 is 0x3FF, the low ten bits, which lie below FormularBits (0x7F000000 |
		/// 0xFF0000 | 0xFC00 = 0x7FFFFC00).
		/// </summary>
		public const int VarianteBits = VendorMask | VendorVarBits;
		public const int VendorMask = 512;
		public const int VendorVarBits = 511;
	}
}
