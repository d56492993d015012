/*
 * Runs Generator2 scripts against a test database. It checks how comments, quoted text and $...$
 * switches are parsed, how dialog answers and cleanup scripts act on errors, and what Start_Create
 * checks before creating. Update records each Parsing value in stufen and counts Progress events
 * in fortschritt; both fields belong to one test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using UpdateLibrary;
using Xunit;

namespace Tests
{
	public class GeneratorTests : IDisposable
	{
		private readonly Mandantendatenbank db = new Mandantendatenbank("test_generator");
		private readonly List<int> stufen = new List<int>();
		private int fortschritt;

		public void Dispose()
		{
			db.Dispose();
		}

		/// <summary>
		/// Writes the text to a new temporary file and returns its path; the other test classes use
		/// it too.
		/// </summary>
		internal static string Datei(string Inhalt)
		{
			string datei = Path.GetTempFileName();
			File.WriteAllText(datei, Inhalt);
			return datei;
		}

		/// <summary>
		/// A null cleanup text means no cleanup scripts; script arguments starting with / are taken
		/// as paths, and all others are written to temporary files.
		/// </summary>
		private int Update(string Aufraeumen, params string[] Skripte)
		{
			Generator2 generator = new Generator2(db.Db);
			generator.Parsing += (s, e) => stufen.Add(e.Wert);
			generator.Progress += (s, e) => fortschritt++;
			return generator.Start_Update(Mandantendatenbank.Variablen(db.Name),
				Aufraeumen == null ? new string[0] : new[] { Datei(Aufraeumen) }, Array.ConvertAll(Skripte, s => s.StartsWith("/") ? s : Datei(s)));
		}

		[Fact]
		public void Start_Create_PrueftDatenbankNamen()
		{
			Assert.Equal("mandant", db.Wert("SHOW TABLES LIKE 'mandant'"));
			using (Protokoll protokoll = new Protokoll())
			{
				// Creating under a name that already exists returns -3 and logs the message.
				Assert.Equal(-3, Dialog.Mit(() => new Generator2(Mandantendatenbank.Verbinden()).Start_Create(
					Mandantendatenbank.Variablen(db.Name), new string[0], new[] { Mandantendatenbank.Schema }), Dialog.Knopf(DialogResult.Ignore)));
				Assert.Contains("Es existiert bereits eine Datenbank unter diesem Namen.", protokoll.Text);
				// With no variables, the $DATABASE1$ placeholder in the schema is undeclared,
				// which gives -2.
				Assert.Equal(-2, Dialog.Mit(() => new Generator2(Mandantendatenbank.Verbinden()).Start_Create(
					new SortedList<string, string>(), new string[0], new[] { Mandantendatenbank.Schema }), Dialog.Knopf(DialogResult.Ignore)));
				Assert.Contains("Die Variable $DATABASE1$ wurde nicht deklariert.", protokoll.Text);
			}
		}

		[Fact]
		public void Start_Update_LiestKommentareTexteUndSchalter()
		{
			// Semicolons and apostrophes inside comments and quotes must not split statements;
			// each $IGNORE_1_EXCEPTION$ lets the insert into the missing table fail while the run
			// goes on, even with a second statement on the same line.
			int ergebnis = Update(null, "# Kommentar; mit 'Apostroph'\n-- noch einer\n/* mehrzeilig;\n   Kommentar */\n"
				+ "INSERT INTO mandant (aBezeichnung, aFenvitoVersion)\n  VALUES ('Semikolon; ''Apostroph'' \"Zitat\"', '2.1.00');\n"
				+ "$IGNORE_1_EXCEPTION$ INSERT INTO fehlt (x) VALUES (1);\n"
				+ "$IGNORE_1_EXCEPTION$; INSERT INTO fehlt (x) VALUES (1); INSERT INTO mandant (aBezeichnung) VALUES ('gleiche Zeile');\n"
				+ "INSERT INTO mandant (aBezeichnung) VALUES (\"zweite\"); $DLL_4$;\n",
				"INSERT INTO mandant (aBezeichnung) VALUES ('dritte');\n$EXIT_SCRIPT$;\nINSERT INTO mandant (aBezeichnung) VALUES ('nie');\n");

			// The result is 1 here, while plain runs elsewhere return 0; the row after
			// $EXIT_SCRIPT$ is never inserted.
			Assert.Equal(1, ergebnis);
			Assert.Equal(new[] { "Semikolon; 'Apostroph' \"Zitat\"", "gleiche Zeile", "zweite", "dritte" }, db.Spalte("SELECT aBezeichnung FROM mandant ORDER BY MandantID"));
			Assert.Equal(new[] { 0, 0, 4, 6 }, stufen);
			Assert.True(fortschritt > 0);
		}

		[Fact]
		public void Start_Update_FragtBeiFehlernUndRaeumtNachAbbruchAuf()
		{
			// The second insert breaks the foreign key because mandant 99 does not exist; the
			// third statement comes after it.
			string skript = Datei("CREATE TABLE kind (id INT PRIMARY KEY, mandant INT, FOREIGN KEY (mandant) REFERENCES mandant (MandantID));\n"
				+ "INSERT INTO kind VALUES (1, 99);\nINSERT INTO mandant (aBezeichnung) VALUES ('danach');\n");
			using (Protokoll protokoll = new Protokoll())
			{
				// With Ignore the run goes on and returns 0; the log holds the failed statement
				// and the server's foreign-key error text.
				Assert.Equal(0, Dialog.Mit(() => Update(null, skript), Dialog.Knopf(DialogResult.Ignore)));
				Assert.Contains("INSERT INTO kind VALUES (1, 99)", protokoll.Text);
				Assert.Contains("LATEST FOREIGN KEY ERROR", protokoll.Text);
			}
			Assert.Equal(new[] { "danach" }, db.Spalte("SELECT aBezeichnung FROM mandant"));

			db.Sql("DROP TABLE kind", "DELETE FROM mandant");
			// Abort returns -1 and runs the cleanup script, whose row is the only one left.
			Assert.Equal(-1, Dialog.Mit(() => Update("INSERT INTO mandant (aBezeichnung) VALUES ('aufgeraeumt');", skript), Dialog.Knopf(DialogResult.Abort)));
			Assert.Equal(new[] { "aufgeraeumt" }, db.Spalte("SELECT aBezeichnung FROM mandant"));

			// A script path that does not exist gives -6.
			Assert.Equal(-6, Dialog.Mit(() => Update(null, "/fehlt/skript.sql"), Dialog.Knopf(DialogResult.Ignore)));
		}
	}
}
