/*
 * Brings one client's database to a given version. It collects the .sql scripts from the local
 * package folder for that version and runs them through Generator2, while a Support object answers
 * the parser's events. Only after a successful run does it write the version into the mandant
 * table and the MandantEntry. DbConnection.Current must already point at the client's database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DatabaseLibrary;
using Daten;
using Tools;
using UpdateLibrary;

namespace SyneLin
{
	/// <summary>
	/// Bringt die Datenbank eines Mandanten auf eine Version. Arbeitet auf DbConnection.Current, die
	/// dafür auf den Mandanten zeigt.
	/// </summary>
	public class DatabaseManager
	{
		private readonly IProgressDialog progressDialog;
		private readonly MandantenListe mandantenListe;

		public DatabaseManager(IProgressDialog ProgressDialog, MandantenListe MandantenListe)
		{
			progressDialog = ProgressDialog;
			mandantenListe = MandantenListe;
		}

		/// <summary>
		/// Führt die *.sql-Dateien des heruntergeladenen Datenbank-Pakets nach Namen geordnet aus
		/// ($DLL_n$ startet die Stufe n von Support) und stempelt die Version.
		/// </summary>
		public void DbUpdate(MandantEntry Mandant, Version Version)
		{
			string ordner = Path.Combine(mandantenListe.AdminEinstellungen.DatabaseDirectory, FenvitoPaket.Datenbank.GetPaketName(Version));
			// Ordinal order compares character by character, so 10_a.sql runs before 2_b.sql;
			// script names need equal-width numbering to run in numeric order.
			string[] skripte = Directory.GetFiles(ordner, "*.sql").OrderBy(f => f, StringComparer.Ordinal).ToArray();
			DbConnection verbindung = DbConnection.Current;
			// Version 5.2.3 gives 5*1000000 + 2*10000 + 3*100 = 5020300; a negative Build counts
			// as 0.
			Support support = new Support(Version.Major * 1000000L + Version.Minor * 10000L + Math.Max(Version.Build, 0) * 100L) { Datenbankverbindung = verbindung };
			Generator2 generator = new Generator2(verbindung);
			generator.Parsing += (s, e) => support.DoAction(e.Wert);
			int ergebnis;
			using (IProgressIndefinite fortschritt = progressDialog.UseIndefinit("Datenbank von '" + Mandant.Bezeichnung + "' wird aktualisiert"))
			{
				generator.Progress += (s, e) => fortschritt.SetText(generator.line_count + " Zeilen ausgeführt", false);
				// $DATABASE1$ in the scripts is replaced by the client's database name; a negative
				// result means the run failed.
				ergebnis = generator.Start_Update(new SortedList<string, string> { { "$DATABASE1$", Mandant.Datenbank } }, new string[0], skripte);
			}
			if (ergebnis < 0)
			{
				throw new Exception("Die Aktualisierung der Datenbank von Mandant '" + Mandant.Bezeichnung + "' auf " + Version.Format(false) + " ist fehlgeschlagen (" + ergebnis + ").");
			}
			verbindung.EnableExceptions();
			// Reached only after a non-negative result, so a failed run leaves the stored version
			// unchanged; the statement has no WHERE and sets every row of mandant.
			verbindung.getScalar("UPDATE mandant SET aFenvitoVersion=@Version", new Parameter("Version", Version.Format(false)));
			Mandant.DatenbankVersion = Version.Convert(0);
			VerweisManager.SendMessage("Datenbank von Mandant '" + Mandant.Bezeichnung + "' auf " + Version.Format(false) + " aktualisiert.");
		}
	}
}
