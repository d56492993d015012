using System.Text.RegularExpressions;
using Tools;
using WindowsControlLibrary.Globalization;

namespace WindowsControlLibrary.Logik
{
	/// <summary>
	/// Arten der Dokumente auf dem Update-Server. Ein Dokument heißt
	/// "&lt;UniqueKey&gt;_&lt;Sprache&gt;_&lt;Version&gt;.pdf", z. B. "News_GER_2.1.00.pdf".
	/// </summary>
	public class FenvitoDokumentation : EnumWrapper
	{
		public static readonly FenvitoDokumentation News = new FenvitoDokumentation(1, "Neuigkeiten", "News", "News", true);
		public static readonly FenvitoDokumentation NewsZeta = new FenvitoDokumentation(2, "Neuigkeiten Zeta", "NewsZeta", "NewsZeta", true);
		public static readonly FenvitoDokumentation ecoDMS = new FenvitoDokumentation(3, "ecoDMS-Handbuch", "ecoDMS", "ecoDMS", false);

		private FenvitoDokumentation(int ID, string Bezeichnung, string UniqueKey, string UpdFolder, bool HasHauptversion)
			: base(ID, Bezeichnung, UniqueKey)
		{
			this.UpdFolder = UpdFolder;
			this.HasHauptversion = HasHauptversion;
		}

		public string UpdFolder { get; }

		/// <summary>
		/// Es gibt je Hauptversion der Anwendung ein eigenes Dokument.
		/// </summary>
		public bool HasHauptversion { get; }

		public string GetFilePattern()
		{
			return "^" + Regex.Escape(UniqueKey) + "_" + IsoCode.GetPattern() + "_" + Util.GetRegexGroup("version", @"\d+\.\d+\.\d+") + @"\.pdf$";
		}
	}
}
