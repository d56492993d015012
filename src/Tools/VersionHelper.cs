using System;
using System.Text.RegularExpressions;

namespace Tools
{
	/// <summary>
	/// FENVITO-Versionen haben vier Teile; Build und Revision werden zweistellig geschrieben, z. B.
	/// "2.1.00.05". Eine Version ohne Revision hat die Revision 0.
	/// </summary>
	public static class VersionHelper
	{
		private static readonly Regex muster = new Regex(@"^(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?");

		public static Version Convert(this Version Version, int Revision = 0)
		{
			return new Version(Version.Major, Version.Minor, Math.Max(Version.Build, 0), Revision);
		}

		public static string Format(this Version Version, bool MitRevision = true, char Separator = '.')
		{
			string text = Version.Major.ToString() + Separator + Version.Minor + Separator + Math.Max(Version.Build, 0).ToString("D2");
			return MitRevision ? text + Separator + Math.Max(Version.Revision, 0).ToString("D2") : text;
		}

		public static Version Parse(string Text, bool MitRevision)
		{
			Version version = TryParseBegin(Text, false, true) ?? throw new FormatException("Ungültige Version: '" + Text + "'");
			return MitRevision ? version : version.Convert(0);
		}

		/// <summary>
		/// Liefert null, wenn der Text keine Version ist.
		/// </summary>
		public static Version TryParse(string Text)
		{
			return TryParseBegin(Text, false, true);
		}

		/// <summary>
		/// Liest die Version am Anfang des Textes; mit MitRevision muss sie vierteilig sein.
		/// </summary>
		public static Version TryParseBegin(string Text, bool MitRevision)
		{
			return TryParseBegin(Text, MitRevision, false);
		}

		private static Version TryParseBegin(string Text, bool MitRevision, bool Ganz)
		{
			Match m = muster.Match(Text ?? "");
			if (!m.Success || (MitRevision && !Ganz && !m.Groups[4].Success) || (Ganz && m.Length != Text.Length))
			{
				return null;
			}
			return new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
				m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
		}
	}
}
