/*
 * xUnit tests for exporting a user report to an .xbr file with XMLExport and importing it into a
 * second database. The source holds report 5 with two joined tables and two filter conditions. The
 * target has the same table and field names under other IDs, so the import must map them by name.
 * xUnit builds a new instance, and so fresh databases, for every test and disposes it afterwards.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Fenvito.Berichtsgenerator;
using Xunit;

namespace Tests
{
	public class BerichtTests : IDisposable
	{
		private readonly Mandantendatenbank quelle = new Mandantendatenbank("test_bericht");
		private readonly Mandantendatenbank ziel = new Mandantendatenbank("test_bericht_ziel");
		/// <summary>
		/// A random name without extension; the export appends .xbr.
		/// </summary>
		private readonly string datei = Path.Combine(Path.GetTempPath(), "bericht_" + Guid.NewGuid().ToString("N"));

		public BerichtTests()
		{
			quelle.Sql("INSERT INTO formulare (FormularID, aName) VALUES (300, 'Umsatzliste')",
				"INSERT INTO benutzerreport (BenutzerReportID, aBezeichnung, aBemerkungen, ModulID, FormularID) VALUES (5, 'Umsatz/Kunde', 'je Kunde', 2, 300)",
				"INSERT INTO tabelle VALUES (1, 'kunde'), (2, 'auftrag'), (3, 'artikel')",
				"INSERT INTO datenbankfelder VALUES (11, 1, 'KundeID', 'Kunde', 1), (12, 1, 'aName', 'Name', 2), (21, 2, 'KundeID', 'Kunde', 1), (22, 2, 'nBetrag', 'Betrag', 3)",
				"INSERT INTO tablejoin VALUES (20, 5, 2, 'a', 1, 21, 11), (21, 5, 1, 'k', 2, NULL, NULL)",
				"INSERT INTO filtercondition (BenutzerReportID, TableID, FieldID, eConditionType, aWert1, aAnzeigeWert1, aWert2, aAnzeigeWert2) "
					+ "VALUES (5, 21, 12, 3, 'A', 'A', 'M', 'M'), (5, 20, 22, 1, '100', '100,00', '', '')");
			// Target IDs differ: kunde is 8 instead of 1 and auftrag 7 instead of 2, and field 11
			// becomes 81, 12 becomes 80 and 22 becomes 70.
			ziel.Sql("INSERT INTO tabelle VALUES (7, 'auftrag'), (8, 'kunde')",
				"INSERT INTO datenbankfelder VALUES (70, 7, 'nBetrag', 'Betrag', 3), (71, 7, 'KundeID', 'Kunde', 1), (80, 8, 'aName', 'Name', 2), (81, 8, 'KundeID', 'Kunde', 1)");
		}

		public void Dispose()
		{
			quelle.Dispose();
			ziel.Dispose();
		}

		private string Exportieren(XMLExport Export, Action<string> Angeboten = null)
		{
			// Runs the export while its file dialog is answered with datei; a successful export
			// returns 1.
			Assert.Equal(1, Dialog.Mit(() => Export.ExportReport(quelle.Db, 5), Dialog.Datei(datei, Angeboten)));
			return datei + ".xbr";
		}

		private static string[] Zeilen(DataSet Ds, string Tabelle, params string[] Spalten)
		{
			return Ds.Tables[Tabelle].Rows.Cast<DataRow>().Select(r => string.Join(":", Spalten.Select(s => r[s].ToString()))).ToArray();
		}

		[Fact]
		public void ExportReport_SchreibtBerichtMitSchema()
		{
			XMLExport export = new XMLExport();
			string angeboten = null;
			DataSet ds = new DataSet();
			ds.ReadXml(Exportieren(export, t => angeboten = t));

			// The / of Umsatz/Kunde is not in the offered name; it appears as a space.
			Assert.Equal("Umsatz Kunde", angeboten);
			Assert.Contains("<xs:schema", File.ReadAllText(datei + ".xbr"));
			Assert.Equal(new[] { "1:Umsatz/Kunde:je Kunde:2:Umsatzliste:300:True" }, Zeilen(ds, "Header", "FormatVersion", "Name", "Comment", "ModulID", "FormName", "FormID", "Optimize"));
			// artikel belongs to no join and is left out; only fields used by joins or conditions
			// are exported.
			Assert.Equal(new[] { "kunde:1", "auftrag:2" }, Zeilen(ds, "Tables", "Name", "TableID"));
			Assert.Equal(new[] { "KundeID:11:1", "aName:12:1", "nBetrag:22:2" }, Zeilen(ds, "Fields", "Name", "FieldID", "TableID"));
			// k, which joins to nothing, comes before a, which refers to join 21 through field 11.
			Assert.Equal(new[] { "21:1:k:2::", "20:2:a:1:21:11" }, Zeilen(ds, "JoinTables", "TableJoinID", "TableID", "Alias", "JoinType", "JoinTableID", "JoinColumnID"));
			Assert.Equal(new[] { "21:12:3:A:M:M", "20:22:1:100::" }, Zeilen(ds, "Conditions", "TableJoinID", "FieldID", "Condition", "Value1", "Value2", "DisplayValue2"));

			// Cancelling the file dialog returns 0; an unknown report returns -1.
			Assert.Equal(0, Dialog.Mit(() => export.ExportReport(quelle.Db, 5), Dialog.Knopf(DialogResult.Cancel)));
			Assert.Equal(-1, export.ExportReport(quelle.Db, 99));
		}

		[Fact]
		public void ImportReport_UebersetztTabellenFelderUndJoins()
		{
			string xml = File.ReadAllText(Exportieren(new XMLExport()));

			Assert.Equal(1, new XMLExport().ImportReport(ziel.Db, xml));
			Assert.Equal("Umsatz/Kunde:je Kunde:2:300:neu", ziel.Wert("SELECT CONCAT_WS(':', aBezeichnung, aBemerkungen, ModulID, FormularID, Versionhash) FROM benutzerreport"));
			// a now points at table 7 and joins k through field 81, the target's kunde.KundeID.
			Assert.Equal(new[] { "k:8:2::", "a:7:1:k:81" }, ziel.Spalte("SELECT CONCAT_WS(':', j.aAlias, j.TabelleID, j.eJoinType, COALESCE(v.aAlias, ''), COALESCE(j.JoinColumnID, '')) "
				+ "FROM tablejoin j LEFT JOIN tablejoin v ON v.TableJoinID = j.JoinTableID ORDER BY j.TableJoinID"));
			// Conditions follow their joins: field 12 is mapped to 80 and 22 to 70, and the
			// filtercondition TableID column holds the join's TableJoinID.
			Assert.Equal(new[] { "k:80:3:A:A:M:M", "a:70:1:100:100,00::" }, ziel.Spalte("SELECT CONCAT_WS(':', j.aAlias, f.FieldID, f.eConditionType, f.aWert1, f.aAnzeigeWert1, f.aWert2, f.aAnzeigeWert2) "
				+ "FROM filtercondition f JOIN tablejoin j ON j.TableJoinID = f.TableID AND j.BenutzerReportID = f.BenutzerReportID ORDER BY f.FilterConditionID"));

			// A report without joins or conditions still exports and imports.
			quelle.Sql("INSERT INTO benutzerreport (BenutzerReportID, aBezeichnung, ModulID) VALUES (6, 'Ohne Tabellen', 2)");
			Assert.Equal(1, Dialog.Mit(() => new XMLExport().ExportReport(quelle.Db, 6), Dialog.Datei(datei + "_leer")));
			Assert.Equal(1, new XMLExport().ImportReport(ziel.Db, File.ReadAllText(datei + "_leer.xbr")));
			Assert.Equal("2", ziel.Wert("SELECT COUNT(*) FROM benutzerreport"));
		}

		[Fact]
		public void ImportReport_BrichtAbOhneDateiOderXmlUndRolltFehlerZurueck()
		{
			string exportiert = Exportieren(new XMLExport());
			XMLExport import = new XMLExport();

			// A null text makes the import ask for a file; cancelling gives 0.
			Assert.Equal(0, Dialog.Mit(() => import.ImportReport(ziel.Db, null), Dialog.Knopf(DialogResult.Cancel)));
			Assert.Equal(-1, import.ImportReport(ziel.Db, "kein XML"));
			Assert.NotEqual("", import.ErrorMsg);

			// With aAnzeigeWert1 cut to three characters, the first condition (A) fits but 100,00
			// does not, so the import fails partway. All three counts at 0 show that the report,
			// its joins and the first condition were rolled back too.
			ziel.Sql("ALTER TABLE filtercondition MODIFY aAnzeigeWert1 VARCHAR(3) NOT NULL");
			Assert.Equal(-1, Dialog.Mit(() => import.ImportReport(ziel.Db, null), Dialog.Datei(exportiert)));
			Assert.Equal("0:0:0", ziel.Wert("SELECT CONCAT_WS(':', (SELECT COUNT(*) FROM benutzerreport), (SELECT COUNT(*) FROM tablejoin), (SELECT COUNT(*) FROM filtercondition))"));
		}
	}
}
