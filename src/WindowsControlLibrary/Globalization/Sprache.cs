/*
 * Looks up a language's ID in the client's mandantensprache table and provides a formatting helper
 * for texts.
 */
using System;
using DatabaseLibrary;

namespace WindowsControlLibrary.Globalization
{
	/// <summary>
	/// Eine Sprache des Mandanten (Tabelle mandantensprache).
	/// </summary>
	public class Sprache
	{
		public Sprache(IsoCode IsoCode)
		{
			this.IsoCode = IsoCode;
		}

		public IsoCode IsoCode { get; }

		public static int GetSprachId(IsoCode Code)
		{
			DbConnection.Current.EnableExceptions();
			object id = DbConnection.Current.getScalar("SELECT SpracheID FROM mandantensprache WHERE ISO639_2B=@Code", new Parameter("Code", Code.Code));
			// A null result ends in InvalidOperationException instead of an ID.
			if (id == null)
			{
				throw new InvalidOperationException("Die Sprache '" + Code.Bezeichnung + "' ist beim Mandanten nicht angelegt.");
			}
			return Convert.ToInt32(id);
		}
	}

	public static class Sprachtools
	{
		public static string S_Fehler => "Fehler";

		public static string Translate(this string Text, params object[] Args)
		{
			// Without arguments the text is returned as is, so braces in it are never read as
			// format items.
			return Args.Length == 0 ? Text : string.Format(Text, Args);
		}
	}
}
