/*
 * Reads a sample schema into DatabaseDef and checks both the parsed model and the SQL scripts
 * generated from it. The constructor runs Beispiel on test_schema and builds schema from it. The
 * second database, test_schema_ziel, receives the generated scripts, and the SHOW CREATE TABLE
 * output of both databases is compared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UpdateLibrary;
using WindowsControlLibrary.Base;
using Xunit;

namespace Tests
{
	public class SchemaTests : System.IDisposable
	{
		/// <summary>
		/// Two tables joined by a foreign key, sample rows, a view, a function, a procedure, and a
		/// plain table whose name starts like the view's; ArchivTests uses entries 0, 1 and 3.
		/// </summary>
		internal static readonly string[] Beispiel =
		{
			"CREATE TABLE kunde (KundeID INT NOT NULL AUTO_INCREMENT, aName VARCHAR(50) NOT NULL DEFAULT 'ohne Name', PRIMARY KEY (KundeID), UNIQUE KEY uq_name (aName)) ENGINE=InnoDB",
			"CREATE TABLE auftrag (AuftragID INT NOT NULL AUTO_INCREMENT, KundeID INT NULL, nBetrag DECIMAL(10,2) NOT NULL DEFAULT 0.00, aText TEXT, "
				+ "dDatum DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, eStatus ENUM('neu','in Arbeit','fertig') NOT NULL DEFAULT 'neu', PRIMARY KEY (AuftragID), "
				+ "KEY ix_kunde (KundeID, dDatum), FULLTEXT KEY ft_text (aText), CONSTRAINT auftrag_ibfk_1 FOREIGN KEY (KundeID) REFERENCES kunde (KundeID) "
				+ "ON DELETE SET NULL ON UPDATE CASCADE) ENGINE=InnoDB",
			"INSERT INTO kunde (aName) VALUES ('A'), ('B')",
			"CREATE VIEW v_auftrag AS SELECT a.AuftragID, k.aName, COUNT(*) AS n FROM auftrag a JOIN kunde k ON k.KundeID = a.KundeID GROUP BY a.AuftragID, k.aName",
			"CREATE FUNCTION f_plus(a INT) RETURNS INT DETERMINISTIC COMMENT 'Addiert eins'\nBEGIN\n  RETURN a + 1;\nEND",
			"CREATE PROCEDURE p_doppelt(IN a INT, OUT b INT) READS SQL DATA\nBEGIN\n  SELECT a * 2 INTO b;\nEND",
			"CREATE TABLE v_alt (a INT)"
		};

		private readonly Mandantendatenbank quelle = new Mandantendatenbank("test_schema");
		private readonly Mandantendatenbank ziel = new Mandantendatenbank("test_schema_ziel");
		private readonly DatabaseDef schema = new DatabaseDef();

		public SchemaTests()
		{
			quelle.Sql(Beispiel);
			// SHOW FULL TABLES reports each table's type, so Build can tell the table v_alt from
			// the view v_auftrag.
			schema.Build(ProgressDialogNone.Instanz, quelle.Db, "SHOW FULL TABLES");
		}

		public void Dispose()
		{
			quelle.Dispose();
			ziel.Dispose();
		}

		private static string CreateTable(Mandantendatenbank Db, string Tabelle)
		{
			// Column 1 of SHOW CREATE TABLE holds the statement.
			return Db.Db.getSingleRow_Raw("SHOW CREATE TABLE `" + Tabelle + "`")[1].ToString();
		}

		private static string OhneZaehler(string Text)
		{
			// Removes the AUTO_INCREMENT counter, which the source table has after its rows were
			// inserted.
			return Regex.Replace(Text, " AUTO_INCREMENT=\\d+", "");
		}

		[Fact]
		public void Build_LiestTabellenSchluesselFremdschluesselUndViews()
		{
			TableDef auftrag = schema.sl_tblDef["auftrag"];
			// Fields keep their declared order.
			Assert.Equal(new[] { "AuftragID", "KundeID", "nBetrag", "aText", "dDatum", "eStatus" }, auftrag.Fields.Select(f => f.Name));
			Assert.Equal("AuftragID", auftrag.AutoInc.Name);
			Assert.Equal(new[] { "AuftragID" }, auftrag.Primary.Columns);
			Assert.Equal(new[] { KeyType.Primary, KeyType.Index, KeyType.Fulltext }, auftrag.Keys.Select(k => k.KeyType).ToArray());
			Assert.Equal("KundeID,dDatum", auftrag.Keys[1].Columns_Str);
			Assert.Equal(KeyType.Unique, schema.sl_tblDef["kunde"].Keys[1].KeyType);
			Assert.Equal(Engine.InnoDB, auftrag.engine);
			// Beispiel sets no charset, so these values come from the server's default.
			Assert.Equal("utf8mb4", auftrag.Charset);
			Assert.Equal("utf8mb4_general_ci", auftrag.Collation);

			ConstraintDef fk = Assert.Single(auftrag.Constraints);
			Assert.Equal(new[] { "KundeID" }, fk.ForKeyColumns);
			Assert.Equal("kunde", fk.RefTable);
			List<string> namen = new List<string>();
			// Add_Script returns one clause ending in a comma and CRLF for use inside ALTER TABLE,
			// and appends the name it used to namen.
			Assert.Equal("  ADD CONSTRAINT  `auftrag_ibfk_1` FOREIGN KEY (`KundeID`) REFERENCES `kunde` (`KundeID`) ON DELETE SET NULL ON UPDATE CASCADE,\r\n", fk.Add_Script(ref namen));

			ViewDef view = Assert.Single(schema.viewDef);
			Assert.Equal("v_auftrag", view.Name);
			// The definition is stored as the server rewrote it, in lower case with quoted names.
			Assert.Contains("from(`auftrag` `a` join `kunde` `k`", view.definition);
			Assert.True(schema.sl_tblDef.ContainsKey("v_alt"));
			// Splitter separates the parentheses from the words, so "(a b)" gives four parts.
			Assert.Equal(new[] { "(", "a", "b", ")" }, ViewDef.Splitter("(a b)", 1));
			// Parsing the generated script again gives the same charset.
			Assert.Equal("utf8mb4", new TableDef(auftrag.Create_Script()).Charset);
		}

		[Fact]
		public void Skripte_LegenTabellenViewsUndRoutinenGleichAn()
		{
			// Table scripts carry no foreign keys; constraints are added separately.
			ziel.Sql(schema.sl_tblDef["kunde"].Create_Script(), schema.sl_tblDef["auftrag"].Create_Script());
			string original = OhneZaehler(CreateTable(quelle, "auftrag"));
			// The regex removes the comma, the line break and the constraint line; everything else
			// must match exactly.
			Assert.Equal(Regex.Replace(original, ",\\n  CONSTRAINT .*", ""), CreateTable(ziel, "auftrag"));

			TableDef auftrag = schema.sl_tblDef["auftrag"];
			ConstraintDef fk = auftrag.Constraints[0];
			List<string> namen = new List<string>();
			// The trailing comma and line break are trimmed, so the single clause forms a valid
			// ALTER TABLE.
			ziel.Sql("ALTER TABLE `auftrag`\r\n" + fk.Add_Script(ref namen).TrimEnd(',', '\r', '\n'));
			Assert.Equal(original, CreateTable(ziel, "auftrag"));
			ziel.Sql("ALTER TABLE `auftrag`\r\n" + fk.Drop_Script().TrimEnd(',', '\r', '\n'));
			Assert.DoesNotContain("CONSTRAINT", CreateTable(ziel, "auftrag"));
			// Because auftrag_ibfk_1 is already in namen, the next Add_Script picks
			// auftrag_ibfk_2.
			Assert.Contains("`auftrag_ibfk_2` FOREIGN KEY", fk.Add_Script(ref namen));
			Assert.Equal(new[] { "auftrag_ibfk_1", "auftrag_ibfk_2" }, namen);

			// After Alter_Script, the table is renamed so that Rename_Script can move it from
			// Old_Name back to auftrag, which the view then needs.
			ziel.Sql(auftrag.Alter_Script(), "RENAME TABLE auftrag TO auftrag_alt");
			auftrag.Old_Name = "auftrag_alt";
			ziel.Sql(auftrag.Rename_Script(), schema.viewDef[0].Create_Script());
			Assert.Equal("0", ziel.Wert("SELECT COUNT(*) FROM v_auftrag"));
			ziel.Sql(schema.viewDef[0].Drop_Script(), auftrag.Drop_Script());
			// A view with ALGORITHM and WITH CHECK OPTION, parsed from text; its script must run
			// on ziel.
			ziel.Sql(new ViewDef("CREATE ALGORITHM=UNDEFINED VIEW `v_kunde` AS select `aName` from `kunde` WITH CHECK OPTION").Create_Script());
			// The table's Drop_Script removed auftrag.
			Assert.Null(ziel.Wert("SHOW TABLES LIKE 'auftrag'"));

			// The function and the procedure are read from the source database by name.
			FunctionDef f = new FunctionDef(quelle.Db, "f_plus");
			ProcedureDef p = new ProcedureDef(quelle.Db, "p_doppelt");
			Assert.True(f.deterministic);
			// Both are dropped and recreated from their scripts; the results 2 and 6 show that
			// their bodies survived.
			quelle.Sql(f.Drop_Script(), p.Drop_Script());
			Assert.Null(quelle.Wert("SHOW FUNCTION STATUS WHERE Db=DATABASE() AND Name='f_plus'"));
			quelle.Sql(f.Create_Script(), p.Create_Script(), "CALL p_doppelt(3, @b)");
			Assert.Equal("2", quelle.Wert("SELECT f_plus(1)"));
			Assert.Equal("6", quelle.Wert("SELECT @b"));
			Assert.Contains("COMMENT 'Addiert eins'", f.Create_Script());
		}
	}
}
