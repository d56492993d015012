using System.Linq;
using Tools;

namespace WindowsControlLibrary.Globalization
{
	/// <summary>
	/// Sprachen nach ISO 639-2B; Code in Kleinbuchstaben, z. B. "ger".
	/// </summary>
	public class IsoCode : EnumWrapper
	{
		public static readonly IsoCode ALL = new IsoCode(0, "Alle Sprachen", "all");
		public static readonly IsoCode GER = new IsoCode(1, "Deutsch", "ger");
		public static readonly IsoCode ENG = new IsoCode(2, "Englisch", "eng");
		public static readonly IsoCode SPA = new IsoCode(3, "Spanisch", "spa");
		public static readonly IsoCode FRE = new IsoCode(4, "Französisch", "fre");

		private IsoCode(int ID, string Bezeichnung, string Code)
			: base(ID, Bezeichnung)
		{
			this.Code = Code;
		}

		public string Code { get; }

		public string CodeUpper => Code.ToUpper();

		/// <summary>
		/// Die Codes in Großbuchstaben als Gruppe "lng", z. B. "(?&lt;lng&gt;ALL|GER|...)".
		/// </summary>
		public static string GetPattern()
		{
			return Util.GetRegexGroup("lng", string.Join("|", GetValues<IsoCode>().Select(s => s.CodeUpper)));
		}
	}
}
