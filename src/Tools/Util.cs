/*
 * Small string and date helpers: named regex groups, path comparison and containment, replacing
 * the first occurrence of a text, and rounding a time to the minute.
 */
using System;
using System.IO;

namespace Tools
{
	public static class Util
	{
		/// <summary>
		/// Benannte Gruppe eines regulären Ausdrucks, z. B. "(?&lt;version&gt;\d+)".
		/// </summary>
		public static string GetRegexGroup(string Name, string Pattern)
		{
			return "(?<" + Name + ">" + Pattern + ")";
		}

		private static string Normalisieren(string Pfad)
		{
			// Backslashes become the platform separator, the path is made absolute and trailing
			// separators are removed, so C:\a\ and C:\a compare equal.
			return Path.GetFullPath(Pfad.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
		}

		public static bool IsEqualPath(this string Path1, string Path2)
		{
			return string.Equals(Normalisieren(Path1), Normalisieren(Path2), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Wahr, wenn Directory das Verzeichnis Parent selbst ist oder darunter liegt.
		/// </summary>
		public static bool IsParentDirectory(this string Parent, string Directory)
		{
			string oben = Normalisieren(Parent);
			string pfad = Normalisieren(Directory);
			return string.Equals(oben, pfad, StringComparison.OrdinalIgnoreCase)
				|| pfad.StartsWith(oben + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		public static string ErsetzeErstes(this string Text, string Alt, string Neu)
		{
			int i = Text.IndexOf(Alt, StringComparison.Ordinal);
			return i < 0 ? Text : Text.Substring(0, i) + Neu + Text.Substring(i + Alt.Length);
		}

		public static DateTime RoundMinute(this DateTime Value)
		{
			// Adding half a minute before the integer division rounds to the nearest minute:
			// 10:29:30 becomes 10:30 and 10:29:29 becomes 10:29; Kind is kept.
			return new DateTime((Value.Ticks + TimeSpan.TicksPerMinute / 2) / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, Value.Kind);
		}
	}
}
