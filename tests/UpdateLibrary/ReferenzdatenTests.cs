/*
 * Tests the JSON blocks in update scripts that fill multilingual reference tables. Blocks sit
 * between $JSON_BEGIN$, $JSON_NEXT$ and $JSON_END$; each names a table, the field to update, the
 * fields that find existing rows, and extra values for new rows. The constructor seeds two leave
 * types and two areas. The tests check how language texts are merged, how rows are created, how
 * errors are handled, and how such a script is built from a reference database through templates.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UpdateLibrary;
using WindowsControlLibrary.Mandanten;
using Xunit;

namespace Tests
{
	public class ReferenzdatenTests : IDisposable
	{
		private readonly Mandantendatenbank db = new Mandantendatenbank("test_referenz");

		public ReferenzdatenTests()
		{
			// Row 1 holds plain text, and row 2 already holds JSON with an English text "Old"; the
			// highest area ID is 7.
			db.Sql("INSERT INTO urlaubsarten (UArtID, aArt) VALUES (1, 'Jahresurlaub'), (2, '{\"ger\":\"Sonderurlaub\",\"eng\":\"Old\"}')",
				"INSERT INTO bereiche (BereicheID, aBez) VALUES (0, 'Bereiche'), (7, 'Einkauf')");
		}

		public void Dispose()
		{
			db.Dispose();
		}

		/// <summary>
		/// Builds one strL2 entry: updValue is a JSON string with ger and eng, so its quotes are
		/// escaped twice; refValues holds only the German text, and Aux is inserted as raw list
		/// items.
		/// </summary>
		private static string Eintrag(string Ger, string Eng, string Aux, bool Overwrite)
		{
			return "{\"updValue\":\"{\\\"ger\\\":\\\"" + Ger + "\\\",\\\"eng\\\":\\\"" + Eng + "\\\"}\",\"auxValues\":[" + Aux + "],\"refValues\":[\"" + Ger
				+ "\"],\"overwrite\":" + Overwrite.ToString().ToLower() + "}";
		}

		[Fact]
		public void JsonBlock_ErgaenztSprachenUndLegtZeilenAn()
		{
			// Jahresurlaub finds plain row 1 and becomes JSON with both languages; Sonderurlaub,
			// marked overwrite, replaces "Old"; Bildungsurlaub finds nothing and is added. In the
			// second block, autoInc false with @NextAvailID@ gives the new areas the next free
			// IDs.
			string skript = "$JSON_BEGIN$\n{\"tablename\":\"urlaubsarten\",\"updField\":\"aArt\",\"auxFields\":[\"UArtID\",\"bBezahlt\"],\"refFields\":[\"aArt\"],"
				+ "\"uniKeys\":[\"UArtID\"],\"strL2\":[" + Eintrag("Jahresurlaub", "Annual holiday", "\"@AI@\",\"1\"", false) + ","
				+ Eintrag("Sonderurlaub", "Special leave", "\"@AI@\",\"0\"", true) + "," + Eintrag("Bildungsurlaub", "Educational leave", "\"@AI@\",\"1\"", false)
				+ "]}\n$JSON_NEXT$\n{\"tablename\":\"bereiche\",\"updField\":\"aBez\",\"auxFields\":[\"BereicheID\"],\"refFields\":[\"aBez\"],\"uniKeys\":[\"BereicheID\"],"
				+ "\"autoInc\":false,\"strL2\":[" + Eintrag("Verkauf", "Sales", "\"@NextAvailID@\"", false) + "," + Eintrag("Lager", "Stock", "\"@NextAvailID@\"", false)
				+ "]}\n$JSON_END$\nINSERT INTO mandant (aBezeichnung) VALUES ('danach');\n";
			Generator2 generator = new Generator2(db.Db);

			Assert.Equal(0, generator.Start_Update(Mandantendatenbank.Variablen(db.Name), new string[0], new[] { GeneratorTests.Datei(skript) }));
			Assert.Equal(new[] { "{\"ger\":\"Jahresurlaub\",\"eng\":\"Annual holiday\"}", "{\"ger\":\"Sonderurlaub\",\"eng\":\"Special leave\"}",
				"{\"ger\":\"Bildungsurlaub\",\"eng\":\"Educational leave\"}" }, db.Spalte("SELECT aArt FROM urlaubsarten ORDER BY UArtID"));
			// The new row got key 3 from auto increment and bBezahlt 1 from its aux values.
			Assert.Equal("3:1", db.Wert("SELECT CONCAT(UArtID, ':', bBezahlt) FROM urlaubsarten WHERE aArt LIKE '%Bildungsurlaub%'"));
			// Verkauf and Lager took 8 and 9, right after the existing 7.
			Assert.Equal(new[] { "0", "7", "8", "9" }, db.Spalte("SELECT BereicheID FROM bereiche ORDER BY BereicheID"));
			// Plain SQL after $JSON_END$ still runs.
			Assert.Equal("danach", db.Wert("SELECT aBezeichnung FROM mandant"));
		}

		[Fact]
		public void JSON_DbUpdate_OhneNeueZeilen_ErgaenztNurVorhandene()
		{
			// newRows false: entries that match no row, like "Neu", are not added.
			strukkyL1 block = new strukkyL1 { tablename = "urlaubsarten", updField = "aArt", newRows = false };
			block.refFields.Add("aArt");
			block.uniKeys.Add("UArtID");
			block.auxFields.Add("bAbgezogen");
			// "jahresURLAUB" still finds row 1, so the match ignores case; the stored text becomes
			// the given JSON with ger and fre.
			block.strL2.Add(new strukkyL2 { updValue = "{\"ger\":\"Jahresurlaub\",\"fre\":\"Congés annuels\"}", refValues = { "jahresURLAUB" }, auxValues = { "1" } });
			block.strL2.Add(new strukkyL2 { updValue = "Neu", refValues = { "Neu" }, auxValues = { "1" } });

			// Called on Generator directly, without a script or any dialog.
			new Generator(db.Db).JSON_DbUpdate(block);
			Assert.Equal(new[] { "{\"ger\":\"Jahresurlaub\",\"fre\":\"Congés annuels\"}", "{\"ger\":\"Sonderurlaub\",\"eng\":\"Old\"}" },
				db.Spalte("SELECT aArt FROM urlaubsarten ORDER BY UArtID"));
		}

		[Fact]
		public void JsonBlock_MitFehler_ZeigtFehlerUndSchreibtSqlLog()
		{
			// The first block names a column that does not exist; the second block is valid.
			string skript = "$JSON_BEGIN$\n{\"tablename\":\"urlaubsarten\",\"updField\":\"aFehlt\",\"refFields\":[\"aArt\"],\"uniKeys\":[\"UArtID\"],\"strL2\":[]}\n$JSON_NEXT$\n"
				+ "{\"tablename\":\"urlaubsarten\",\"updField\":\"aArt\",\"refFields\":[\"aArt\"],\"uniKeys\":[\"UArtID\"],\"strL2\":[" + Eintrag("Bildungsurlaub", "Educational leave", "", false) + "]}\n$JSON_END$\n";
			using (Protokoll protokoll = new Protokoll())
			{
				// Abort after the error returns -1.
				Assert.Equal(-1, Dialog.Mit(() => new Generator2(db.Db).Start_Update(Mandantendatenbank.Variablen(db.Name), new string[0],
					new[] { GeneratorTests.Datei(skript) }), Dialog.Knopf(DialogResult.Abort)));
				Assert.Contains("Unknown column 'aFehlt'", protokoll.Text);
				Assert.Contains("Quelle: JSON-Datei", protokoll.Text);
				// The failing select stays in the connection's command log, with the reference,
				// update and key fields in that order.
				Assert.Contains("SELECT `aArt`,`aFehlt`,`UArtID` FROM urlaubsarten", db.Db.Datenbankverbindung.GetCommandStrings());
				// The second block never ran, so only the two seeded rows exist.
				Assert.Equal("2", db.Wert("SELECT COUNT(*) FROM urlaubsarten"));
			}
		}

		[Fact]
		public void Vorlagen_BauenReferenzdatenFuerEinenMandanten()
		{
			// A second database is the reference source; its rows are read through the templates
			// and turned into a script for db.
			using (Mandantendatenbank referenz = new Mandantendatenbank("test_referenz_quelle"))
			using (Protokoll protokoll = new Protokoll())
			{
				referenz.Sql("INSERT INTO urlaubsarten (aArt, bBezahlt) VALUES ('{\"ger\":\"Jahresurlaub\",\"eng\":\"Annual holiday\"}', 1), ('{\"ger\":\"Elternzeit\",\"eng\":\"Parental leave\"}', 0)");
				// Reading the template file also sets strukky_Version and logs a note for the
				// bereiche template, which has neither autoInc nor @NextAvailID@.
				DatabaseDef.strukkyL1_Tmpl[] vorlagen = DatabaseDef.Read_Template_strukky(Path.Combine(Mandantendatenbank.Ordner, "Daten", "Vorlagen.json"));

				Assert.Equal("2.1.00", DatabaseDef.strukky_Version.DocVersion);
				Assert.Contains("tablename: bereiche ohne AutoInc und ohne @NextAvailID@.", protokoll.Text);
				Assert.Equal(new bool?[] { true, false }, vorlagen.Select(v => v.autoInc).ToArray());
				// The script is wrapped in $JSON_BEGIN$ and $JSON_END$ with CRLF line ends.
				string skript = DatabaseDef.Builder_strukky(referenz.Db, db.Db, vorlagen);
				Assert.StartsWith("$JSON_BEGIN$\r\n", skript);
				Assert.EndsWith("\r\n$JSON_END$", skript);

				Assert.Equal(0, new Generator2(db.Db).Start_Update(Mandantendatenbank.Variablen(db.Name), new string[0], new[] { GeneratorTests.Datei(skript) }));
				// Running it turns row 1 into the reference's JSON, leaves row 2 as it was, and
				// adds Elternzeit as row 3.
				Assert.Equal(new[] { "{\"ger\":\"Jahresurlaub\",\"eng\":\"Annual holiday\"}", "{\"ger\":\"Sonderurlaub\",\"eng\":\"Old\"}",
					"{\"ger\":\"Elternzeit\",\"eng\":\"Parental leave\"}" }, db.Spalte("SELECT aArt FROM urlaubsarten ORDER BY UArtID"));
			}
		}
	}
}
