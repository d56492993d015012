/*
 * Loads and saves one row of the formulare table through DbConnection.Current, and builds form IDs
 * from module, mask, submask and variant. The multilingual name lives in a ZJson, which is
 * serialized into aName on save.
 */
using System;
using System.Data;
using System.Linq;
using DatabaseLibrary;
using DatabaseLibrary.JSON;
using WindowsControlLibrary.Globalization;

namespace FormularModul
{
	/// <summary>
	/// Die Module, deren Nummer in der Formular-ID steht.
	/// </summary>
	public class ModulNummer : global::Tools.EnumWrapper
	{
		/// <summary>
		/// These IDs are the values EncodeID shifts into the module bits.
		/// </summary>
		public static readonly ModulNummer Stammdaten = new ModulNummer(1, "Stammdaten");
		public static readonly ModulNummer Personal = new ModulNummer(2, "Personal");
		public static readonly ModulNummer Postbuch = new ModulNummer(3, "Postbuch");

		private ModulNummer(int ID, string Bezeichnung)
			: base(ID, Bezeichnung)
		{
		}
	}

	public static class Formularmasken
	{
		public enum Maske { }

		public enum SubMaske { }
	}

	public static class Tools
	{
		/// <summary>
		/// Setzt die Formular-ID aus Modul, Maske, Untermaske und Variante zusammen (Bits wie FormularTools).
		/// </summary>
		public static int EncodeID(ModulNummer Modul, Formularmasken.Maske Maske, Formularmasken.SubMaske SubMaske, int Variante)
		{
			// The module starts at bit 24, the mask at bit 16, the submask at bit 10 and the
			// variant in the lowest bits, each cut to its FormularTools mask. For example,
			// Personal (2) alone gives 2 << 24 = 33554432.
			return ((Modul.ID << 24) & FormularTools.ModulBits) | (((int)Maske << 16) & FormularTools.MaskeBits)
				| (((int)SubMaske << 10) & FormularTools.SubMaskeBits) | (Variante & FormularTools.VarianteBits);
		}
	}

	/// <summary>
	/// Ein Formular des Mandanten (Tabelle formulare, über DbConnection.Current); der Name steht
	/// mehrsprachig als ZJson in aName.
	/// </summary>
	public class Formular
	{
		/// <summary>
		/// Starts empty with German as the default language, so a plain-text name counts as German.
		/// </summary>
		private ZJson bezeichnung = new ZJson(IsoCode.GER, null);

		public Formular()
		{
		}

		public Formular(int FormularID)
		{
			// A missing form throws ArgumentException instead of leaving an empty object.
			DataRow zeile = DbConnection.Current.Tabelle("SELECT aName, SpracheID, bDaten, aDateiname, nVersion FROM formulare WHERE FormularID=@ID",
				new Parameter("ID", FormularID)).Rows.Cast<DataRow>().FirstOrDefault()
				?? throw new ArgumentException("Das Formular " + FormularID + " existiert nicht.");
			ID = FormularID;
			bezeichnung = new ZJson(IsoCode.GER, zeile[0] as string);
			// SpracheID stays null when the column is NULL, and Änderungsdatum is not loaded.
			SpracheID = zeile[1] is DBNull ? null : (int?)Convert.ToInt32(zeile[1]);
			Daten = zeile[2] as byte[];
			Dateiname = zeile[3] as string;
			Version = Convert.ToInt32(zeile[4]);
		}

		public int ID { get; set; }

		public int Version { get; set; }

		public int? SpracheID { get; set; }

		public byte[] Daten { get; set; }

		public string Dateiname { get; set; }

		public FenvitoDate Änderungsdatum { get; set; }

		/// <summary>
		/// Setzt den Namen in der Sprache mit der ID SprachID (Tabelle mandantensprache).
		/// </summary>
		public void SetBezeichnung(string Bezeichnung, int SprachID)
		{
			DbConnection.Current.EnableExceptions();
			// Looks up the language code for SprachID and stores the name under it, keeping the
			// other languages.
			bezeichnung.SetString(DbConnection.Current.getScalar("SELECT ISO639_2B FROM mandantensprache WHERE SpracheID=@ID", new Parameter("ID", SprachID)).ToString(), Bezeichnung);
		}

		public void Save()
		{
			DbConnection.Current.EnableExceptions();
			// A single upsert inserts a new ID or overwrites the existing row; COALESCE keeps the
			// stored date when Änderungsdatum is null.
			DbConnection.Current.getScalar("INSERT INTO formulare (FormularID, aName, SpracheID, bDaten, aDateiname, nVersion, dAenderung) "
				+ "VALUES (@ID, @Name, @Sprache, @Daten, @Datei, @Version, @Datum) ON DUPLICATE KEY UPDATE aName=@Name, SpracheID=@Sprache, bDaten=@Daten, "
				+ "aDateiname=@Datei, nVersion=@Version, dAenderung=COALESCE(@Datum, dAenderung)",
				new Parameter("ID", ID), new Parameter("Name", bezeichnung.JSON), new Parameter("Sprache", SpracheID), new Parameter("Daten", Daten),
				new Parameter("Datei", Dateiname), new Parameter("Version", Version), new Parameter("Datum", Änderungsdatum?.Wert));
		}
	}
}
