/*
 * These tests cover how DokumentationManager picks documents by UI culture and version, its local
 * download cache, and its behaviour when the server is unreachable. The constructor publishes news
 * PDFs in German and English for the current version, older French and German ones, a separate
 * variant and a non-PDF file. It also empties the local cache. News sets the thread's UI culture
 * before building each manager, and Dispose restores the original culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SyneLin;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Benutzerverwaltung;
using WindowsControlLibrary.Globalization;
using WindowsControlLibrary.Logik;
using Xunit;

namespace Tests
{
	public class DokumentationTests : IDisposable
	{
		/// <summary>
		/// Each published file goes into a subfolder named after the part of its name before the
		/// first underscore. For example, News_GER_0.5.00 lands in News/ and NewsZeta_GER_0.5.00 in
		/// NewsZeta/.
		/// </summary>
		private const string Server = "upd.vendor.example/Dokumentation/";
		private readonly string aktuell = CurrentAnwendung.Version.Format(false);
		private readonly CultureInfo kultur = Thread.CurrentThread.CurrentUICulture;

		public DokumentationTests()
		{
			Updateserver.Einrichten();
			foreach (string name in new[] { "News_GER_" + aktuell, "News_ENG_" + aktuell, "News_FRE_0.5.00", "News_GER_0.5.00", "NewsZeta_GER_0.5.00" })
				Updateserver.Datei(Server + name.Split('_')[0] + "/" + name + ".pdf", name);
			// A non-PDF file in the news folder, which must not show up as a document.
			Updateserver.Datei(Server + "News/liesmich.txt");
			if (Directory.Exists(DokumentationManager.LocalDirectory))
				Directory.Delete(DokumentationManager.LocalDirectory, true);
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentUICulture = kultur;
		}

		/// <summary>
		/// The culture is set before the manager is built, and every call builds a fresh manager,
		/// so cached state never carries over between cultures.
		/// </summary>
		private static DokumentationManager News(string Kultur)
		{
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(Kultur);
			return new DokumentationManager(ProgressDialogNone.Instanz, FenvitoDokumentation.News);
		}

		[Fact]
		public void GetCurrentDokument_WaehltVersionSpracheDeutschNeueste()
		{
			// Only the four News_ PDFs are listed, older version first. The NewsZeta file and the
			// text file are not included.
			Assert.Equal(new[] { "0.5.00", "0.5.00", aktuell, aktuell }, News("de-DE").Dokumente.Select(d => d.UpdElement.Version.Format(false)).ToArray());
			Assert.Null(News("de-DE").RequestError);
			// en-US gets the English file. fr-FR falls back to German, because no French file
			// exists for the current version. es-CO still reports SPA as the current language.
			Assert.Equal("News_ENG_" + aktuell + ".pdf", News("en-US").GetCurrentDokument().UpdElement.ElementName);
			Assert.Equal("News_GER_" + aktuell + ".pdf", News("fr-FR").GetCurrentDokument().UpdElement.ElementName);
			Assert.Equal(IsoCode.SPA, News("es-CO").CurrentSprache);
			// With false, the German fallback is not taken and the call throws instead.
			Assert.Equal("Für aktuelle Sprache und Version steht kein Dokument vom Typ 'Neuigkeiten' zur Verfügung.", Assert.Throws<Exception>(() => News("fr-FR").GetCurrentDokument(false)).Message);

			// A logged-in user whose language row is fre overrides the UI culture, so en-US then
			// yields FRE. The user is logged out afterwards so that it does not stay current.
			using (Mandantendatenbank db = new Mandantendatenbank("test_doku"))
			{
				db.Sql("INSERT INTO mandantensprache VALUES (4, 'fre')", "INSERT INTO user (aUserName, SpracheID) VALUES ('marie', 4)");
				Zentrale.Konto(db.Name, "marie", "m");
				User marie = new User(db.Name, "localhost", 3306, DatabaseLibrary.DB_INTERFACE.MySQL, "marie", "m", true, false);
				Assert.Equal(IsoCode.FRE, News("en-US").CurrentSprache);
				marie.LogoutEx(true);
			}
		}

		[Fact]
		public void Download_LaedtNurFehlendeUndRaeumtDenCacheAuf()
		{
			DokumentationManager manager = News("en-US");
			// An outdated cached file following the cache's name-plus-timestamp pattern.
			// Downloading the current document must delete it.
			string veraltet = Path.Combine(DokumentationManager.LocalDirectory, "News_GER_0.4.00 (2020-01-01_00-00).pdf");
			Directory.CreateDirectory(DokumentationManager.LocalDirectory);
			File.WriteAllText(veraltet, "alt");
			DokumentationManager.Dokument dokument = manager.GetCurrentDokument();

			string datei = dokument.DownloadWennNötig(ProgressDialogNone.Instanz);
			Assert.Equal(Path.Combine(DokumentationManager.LocalDirectory, dokument.FileNameMitZeitstempel), datei);
			Assert.Equal("News_ENG_" + aktuell, File.ReadAllText(datei));
			Assert.False(File.Exists(veraltet));
			File.WriteAllText(datei, "zwischengespeichert");
			// A second call returns the cached path without downloading again, as the unchanged
			// content shows.
			Assert.Equal(datei, dokument.DownloadWennNötig(ProgressDialogNone.Instanz));
			Assert.Equal("zwischengespeichert", File.ReadAllText(datei));

			// After the file is deleted, OpenCurrent downloads it again, and the captured trace
			// must contain an entry starting with 'Fehler: '.
			using (Protokoll protokoll = new Protokoll())
			{
				File.Delete(datei);
				DokumentationManager.OpenCurrent(ProgressDialogNone.Instanz, FenvitoDokumentation.News);
				Assert.True(File.Exists(datei));
				Assert.Contains("Fehler: ", protokoll.Text);
			}
			File.Delete(datei);
			// The download runs asynchronously. The loop polls up to 100 times at 100 ms, about
			// ten seconds, until the file exists and is not empty.
			DokumentationManager.DownloadCurrentAsync(FenvitoDokumentation.News);
			for (int i = 0; i < 100 && !(File.Exists(datei) && new FileInfo(datei).Length > 0); i++)
				Thread.Sleep(100);
			Assert.Equal("News_ENG_" + aktuell, File.ReadAllText(datei));

			// Port 1 on the loopback address makes every request fail. The manager records
			// RequestError but still finds the current document under the same cached file name.
			Updateserver.Einrichten("http://127.0.0.1:1");
			DokumentationManager offline = News("en-US");
			Assert.Contains("Abruf der Dokumente vom UPD-Server fehlgeschlagen.", offline.RequestError);
			Assert.Equal(dokument.FileNameMitZeitstempel, offline.GetCurrentDokument().FileNameMitZeitstempel);
		}

		[Fact]
		public void GetNews_UndHandbuecher()
		{
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
			Assert.Equal(new[] { "News_FRE_0.5.00.pdf", "News_GER_" + aktuell + ".pdf" }, DokumentationManager.GetNews(ProgressDialogNone.Instanz, out string fehler).Select(d => d.UpdElement.ElementName).ToArray());
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				key.SetValue("ZetaStandloneModus", 1);
				Assert.Equal("NewsZeta_GER_0.5.00.pdf", DokumentationManager.GetNews(ProgressDialogNone.Instanz, out fehler).Single().UpdElement.ElementName);
				key.DeleteValue("ZetaStandloneModus");
			}

			foreach (string datei in new[] { "2023/handbuecher-DE/Handbuch_ecodms_2023.pdf", "2024-05/handbuecher-DE/Handbuch_ecodms_2405.pdf", "2024-05/handbuecher-DE/liesmich.txt",
				"2024-05/handbuecher-EN/Manual_ecodms_2405.pdf", "werkzeuge/handbuecher-DE/Tool_ecodms.pdf" })
				Updateserver.Datei("downloadarchive.ecodms.de/ecoDMS/" + datei);
			// Only the PDFs in the handbuecher-DE folders of the two dated release folders are
			// counted. The English manual, the text file and the PDF under werkzeuge are left out.
			Assert.Equal(new[] { "Handbuch_ecodms_2023.pdf", "Handbuch_ecodms_2405.pdf" }, DokumentationManager.GetecoDMSHandbücher(ProgressDialogNone.Instanz, out fehler)
				.Select(d => d.UpdElement.ElementName).OrderBy(n => n).ToArray());
			// With the server unreachable, both lists come back empty, and fehler carries the
			// failure message.
			Updateserver.Einrichten("http://127.0.0.1:1");
			Assert.Empty(DokumentationManager.GetecoDMSHandbücher(ProgressDialogNone.Instanz, out fehler));
			Assert.Contains("Abruf der Dokumente fehlgeschlagen.", fehler);
			Assert.Empty(DokumentationManager.GetNews(ProgressDialogNone.Instanz, out fehler));
			Assert.Contains("Abruf der Dokumente vom UPD-Server fehlgeschlagen.", fehler);
		}
	}
}
