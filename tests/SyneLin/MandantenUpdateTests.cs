/*
 * These tests cover PaketManager's bulk update across two client databases and the application's
 * self-update. The constructor seeds both databases with a language, a root area and a client row.
 * It gives the first database an avenue path, a second language and a service row for this
 * machine, and the second an old form. It then creates the local package folders, points the user
 * registry at them, and publishes database scripts, patches, forms and compressed language data.
 * Gewaehlt builds one PaketManager per package type, with the newest stable package selected, and
 * ManageDownload applies these to every listed client.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using DatabaseLibrary;
using Microsoft.CSharp;
using Microsoft.Win32;
using SyneLin;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Bzip2;
using Xunit;

namespace Tests
{
	public class MandantenUpdateTests : IDisposable
	{
		private readonly Mandantendatenbank t1 = new Mandantendatenbank("test_upd1");
		private readonly Mandantendatenbank t2 = new Mandantendatenbank("test_upd2");
		private readonly string ordner = Path.Combine(Path.GetTempPath(), "update_" + Guid.NewGuid().ToString("N"));

		public MandantenUpdateTests()
		{
			foreach (Mandantendatenbank t in new[] { t1, t2 })
				t.Sql("INSERT INTO mandantensprache VALUES (1, 'ger')", "INSERT INTO bereiche (BereicheID, aBez, lft, rgt) VALUES (0, 'Wurzel', 1, 2)");
			t1.Sql("INSERT INTO mandant (aBezeichnung, aFenvitoVersion, aAvenueUpdatePfad, aAvenueMinVersion) VALUES ('Eins', '2.0.00', '" + ordner + "/avenue', '2.1.00.01')",
				"INSERT INTO mandantensprache VALUES (2, 'eng')",
				"INSERT INTO dienst VALUES ('FenvitoAutomatisierung.1', 1, 'Automatik', '" + ordner + "/dienst', '" + Environment.MachineName + "', '"
					+ WindowsControlLibrary.Misc.UniqueComputerInfo.GetMacAddress() + "', '2.0.00.01')");
			// The second client owns form 33755141 at version 7, which the update must leave
			// untouched.
			t2.Sql("INSERT INTO mandant (aBezeichnung, aFenvitoVersion, aAvenueZielVersion) VALUES ('Zwei', '2.0.00', '2.2.00.01')",
				"INSERT INTO formulare (FormularID, aName, SpracheID, bDaten, nVersion) VALUES (33755141, '{\"ger\":\"Alt\"}', 1, 'RPT1', 7)");
			foreach (string unterordner in new[] { "db", "dienst", "avenue/Avenue 2.2.00.00", "avenue/Avenue 2.2.00.01", "app/SyneLin 0.8.00.01", "app/SyneLin 0.9.00.01" })
				Directory.CreateDirectory(Path.Combine(ordner, unterordner));
			string dienst = Path.Combine(Path.GetTempPath(), "backend-dienste", "FenvitoAutomatisierung.1");
			Directory.CreateDirectory(dienst);
			// The status file reports RUNNING, so the service is treated as running before the
			// update.
			File.WriteAllText(Path.Combine(dienst, "status"), "RUNNING");
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				// These registry values send the database and app package folders into the temp
				// tree. The Dispose method deletes them again.
				key.SetValue("DatabaseDirectory", Path.Combine(ordner, "db"));
				key.SetValue("AppDirectory", Path.Combine(ordner, "app"));
				key.SetValue("AnzahlLokalerPakete", 0);
			}
			DbConnection.Current = Mandantendatenbank.Verbinden();

			Updateserver.Einrichten();
			Updateserver.Datei("upd.vendor.example/Dokumentation/News/News_GER_2.2.00.pdf");
			// The scripts are expected to run in file-name order, because the rows must come out
			// as 'aus Skript' followed by 'danach'.
			Updateserver.Paket("updates.vendor.example/Datenbank/Datenbank 2.2.00", ("Skripte", "1_update.sql", "INSERT INTO urlaubsarten (aArt) VALUES ('aus Skript');\n$DLL_4$;\n"),
				("Skripte", "2_update.sql", "INSERT INTO urlaubsarten (aArt) VALUES ('danach');\n"));
			Updateserver.Paket("updates.vendor.example/Patch/Stabil/Patch 2.2.00.03/Avenue 2.2.00.03", ("Avenue", "Avenue.exe", "AVENUE"));
			Updateserver.Paket("updates.vendor.example/Patch/Stabil/Patch 2.2.00.03/Services 2.2.00.03", ("Dienst", "FenvitoServices.exe", "DIENST"));
			Updateserver.Datei("updates.vendor.example/Formular/Formular 2.2.00/Formular_2_3_4_5_GER_Lohnzettel.rpt", "RPT1");
			Updateserver.Datei("updates.vendor.example/Formular/Formular 2.2.00/Formular_2_3_4_6_ALL_Beleg.rpt", "RPT2");
			// Each language file is a DataSet written as XML with its schema, holding one
			// urlaubsarten row (ID 50 with text GER, or 51 with ENG), bzip2-compressed at level 9.
			foreach ((string sprache, int id) in new[] { ("GER", 50), ("ENG", 51) })
			{
				DataSet daten = new DataSet("Sprache");
				daten.Tables.Add("urlaubsarten").Columns.Add("UArtID", typeof(int));
				daten.Tables[0].Columns.Add("aArt");
				daten.Tables[0].Rows.Add(id, sprache);
				MemoryStream xml = new MemoryStream();
				daten.WriteXml(xml, XmlWriteMode.WriteSchema);
				File.WriteAllBytes(Updateserver.Datei("updates.vendor.example/Sprache/Sprache 2.2.00/Sprache_" + sprache + ".xml.bz2"), BzipStream.Compress(xml.ToArray(), 9));
			}
		}

		public void Dispose()
		{
			DbConnection.Current = null;
			// Only the values set by the constructor are removed, and a missing value is ignored.
			// Both databases are dropped afterwards.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				foreach (string wert in new[] { "DatabaseDirectory", "AppDirectory", "AnzahlLokalerPakete" })
					key.DeleteValue(wert, false);
			}
			t1.Dispose();
			t2.Dispose();
		}

		/// <summary>
		/// Last() selects the newest package of each type on the stable channel. It throws if no
		/// package of that type is published.
		/// </summary>
		private static Dictionary<FenvitoPaket, PaketManager> Gewaehlt(params FenvitoPaket[] Pakete)
		{
			return Pakete.ToDictionary(p => p, p =>
			{
				PaketManager manager = new PaketManager(ProgressDialogNone.Instanz, p, PatchKanal.Stabil);
				manager.SelectedPaket = manager.Pakete.Last();
				return manager;
			});
		}

		[Fact]
		public void ManageDownload_AktualisiertDatenbankAvenueSprachenFormulareUndDienste()
		{
			MandantenListe liste = Zentrale.Liste(t1.Name, t2.Name);
			Assert.True(Dialog.Mit(() => PaketManager.ManageDownload(ProgressDialogNone.Instanz, liste.MandantEntries, Gewaehlt(FenvitoPaket.Datenbank, FenvitoPaket.Avenue,
				FenvitoPaket.Sprache, FenvitoPaket.Formular, FenvitoPaket.Services), liste), Dialog.Knopf(DialogResult.Yes)));
			liste.Save();

			Assert.True(File.Exists(Path.Combine(ordner, "db", "Datenbank 2.2.00", "1_update.sql")));
			// Both clients get the avenue target 2.2.00.03. The first client's minimum version
			// becomes empty and it keeps languages 1,2; the second keeps language 1.
			Assert.Equal(new[] { "2.2.00.03::1,2", "2.2.00.03::1" }, new[] { t1, t2 }.Select(t => t.Wert("SELECT CONCAT_WS(':', aAvenueZielVersion, aAvenueMinVersion, "
				+ "(SELECT GROUP_CONCAT(SpracheID) FROM mandantensprache)) FROM mandant")).ToArray());
			// Both databases reach 2.2.00 with the script rows in order. Only the first, which has
			// the eng language, receives the ENG language row. Both get the widened area tree.
			Assert.Equal(new[] { "2.2.00:aus Skript,danach,GER,ENG:0-1-4,1-2-3", "2.2.00:aus Skript,danach,GER:0-1-4,1-2-3" }, new[] { t1, t2 }.Select(t => t.Wert("SELECT CONCAT_WS(':', "
				+ "(SELECT aFenvitoVersion FROM mandant), (SELECT GROUP_CONCAT(aArt ORDER BY UArtID) FROM urlaubsarten), (SELECT GROUP_CONCAT(CONCAT_WS('-', BereicheID, lft, rgt)) FROM bereiche))")).ToArray());
			Assert.Equal("AVENUE", File.ReadAllText(Path.Combine(ordner, "avenue", "Avenue 2.2.00.03", "Avenue.exe")));
			Assert.Equal(new[] { "Avenue 2.2.00.01", "Avenue 2.2.00.03" }, Directory.GetDirectories(Path.Combine(ordner, "avenue")).Select(Path.GetFileName).OrderBy(d => d).ToArray());

			// In the first client, form 33755141 takes its name and version 1 from the GER file. A
			// new form 33755142 from the ALL file has no language.
			Assert.Equal(new[] { "33755141:{\"ger\":\"Lohnzettel\"}:1:RPT1:1:Formular_2_3_4_5_GER_Lohnzettel.rpt", "33755142:{\"ger\":\"Beleg\"}:-:RPT2:1:Formular_2_3_4_6_ALL_Beleg.rpt" },
				t1.Spalte("SELECT CONCAT_WS(':', FormularID, aName, COALESCE(SpracheID, '-'), CONVERT(bDaten USING utf8mb4), nVersion, aDateiname) FROM formulare ORDER BY FormularID"));
			Assert.Equal("7", t2.Wert("SELECT nVersion FROM formulare WHERE FormularID = 33755141"));
			// The second client records FormularStand and SpracheStand settings in group 0.
			Assert.Equal(new[] { "FormularStand", "SpracheStand" }, t2.Spalte("SELECT aName FROM einstellung WHERE eGruppe = 0 ORDER BY aName"));

			// The service row gets the new version, the executable is replaced, and the system
			// service must be running afterwards.
			Assert.Equal("2.2.00.03", t1.Wert("SELECT aVersion FROM dienst"));
			Assert.Equal("DIENST", File.ReadAllText(Path.Combine(ordner, "dienst", "FenvitoServices.exe")));
			Assert.Equal(ServiceControllerStatus.Running, new ServiceController("FenvitoAutomatisierung.1").Status);
		}

		[Fact]
		public void ManageDownload_OhneAuswahlMitSperreOderAbbruch()
		{
			MandantenListe liste = Zentrale.Liste(t1.Name, t2.Name);
			Dictionary<FenvitoPaket, PaketManager> datenbank = Gewaehlt(FenvitoPaket.Datenbank);
			Assert.True(PaketManager.ManageDownload(ProgressDialogNone.Instanz, liste.MandantEntries, new Dictionary<FenvitoPaket, PaketManager>
				{ { FenvitoPaket.Datenbank, new PaketManager(ProgressDialogNone.Instanz, FenvitoPaket.Datenbank, PatchKanal.Stabil, false) } }, liste));
			Assert.False(Dialog.Mit(() => PaketManager.ManageDownload(ProgressDialogNone.Instanz, liste.MandantEntries, datenbank, liste), Dialog.Knopf(DialogResult.No)));
			Assert.Equal("2.0.00", t1.Wert("SELECT aFenvitoVersion FROM mandant"));
			Assert.Empty(Directory.GetDirectories(Path.Combine(ordner, "db")));

			// The admin lock is set directly in the central test database, and a new list is read
			// so the flag becomes visible. ManageDownload then throws and names the locked client.
			Mandantendatenbank.Sql(Mandantendatenbank.Verbinden("test_zentrale"), "UPDATE mandanten SET bAdminSperre = 1 WHERE aDatenbank = 'test_upd2'");
			liste = new MandantenListe();
			Assert.Equal("Bei einigen Mandanten ist die Admin-Sperre aktiv:\n\ntest_upd2 (localhost:3306/test_upd2)",
				Assert.Throws<Exception>(() => PaketManager.ManageDownload(ProgressDialogNone.Instanz, liste.MandantEntries, datenbank, liste)).Message);
		}

		[Fact]
		public void AdminCheckUpdate_InstalliertUndStartetNeueVersion()
		{
			string programm = Directory.CreateDirectory(Path.Combine(ordner, "programm")).FullName;
			CompilerResults exe = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(programm, "SyneLin.exe") },
				"class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"gestartet.txt\", \"ja\"); } }");
			Assert.Empty(exe.Errors);
			string paket = Updateserver.Datei("updates.vendor.example/SyneLin/SyneLin 2.2.00.03/index.txt", "Programm\tneu\t" + new FileInfo(exe.PathToAssembly).Length + "\tSyneLin.exe");
			ZipFile.CreateFromDirectory(programm, Path.Combine(Path.GetDirectoryName(paket), "Programm.zip"));
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO").SetValue("AnzahlLokalerPakete", 1);
			MandantenListe liste = Zentrale.Liste();
			string verknuepfung = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SyneLin.url");
			File.Delete(verknuepfung);

			(int code, string ausgabe) = Prozess.Kind(typeof(MandantenUpdateTests), nameof(AdminAktualisieren));
			// The child must exit with code 0; its combined output becomes the assert message on
			// failure.
			Assert.True(code == 0, ausgabe);
			string gestartet = Path.Combine(ordner, "app", "SyneLin 2.2.00.03", "gestartet.txt");
			// The newly installed program starts without being awaited, so the loop polls up to
			// ten seconds for its marker file.
			for (int i = 0; i < 100 && !File.Exists(gestartet); i++)
				Thread.Sleep(100);
			Assert.True(File.Exists(gestartet));
			Assert.Equal(new[] { "SyneLin 0.9.00.01", "SyneLin 2.2.00.03" }, Directory.GetDirectories(Path.Combine(ordner, "app")).Select(Path.GetFileName).OrderBy(d => d).ToArray());
			// The desktop link must point at the new version's executable, with the space in the
			// folder name encoded as %20.
			Assert.Contains("SyneLin%202.2.00.03/SyneLin.exe", File.ReadAllText(verknuepfung));

			// With the server unreachable, AdminCheckUpdate only writes a failure message to the
			// trace and does not throw.
			Updateserver.Einrichten("http://127.0.0.1:1");
			using (Protokoll protokoll = new Protokoll())
			{
				PaketManager.AdminCheckUpdate(ProgressDialogNone.Instanz, liste);
				Assert.Contains("Suche nach neuer SyneLin Version fehlgeschlagen.", protokoll.Text);
			}
		}

		/// <summary>
		/// Im Kindprozess: sucht die neue Version, installiert sie (beide Fragen mit Ja) und endet.
		/// </summary>
		public static int AdminAktualisieren(string[] Argumente)
		{
			// AdminCheckUpdate asks two questions here, and both get Yes. Dialog.Mit fails if the
			// number of prompts differs.
			Dialog.Mit(() => PaketManager.AdminCheckUpdate(ProgressDialogNone.Instanz, new MandantenListe()), Dialog.Knopf(DialogResult.Yes), Dialog.Knopf(DialogResult.Yes));
			return 1;
		}
	}
}
