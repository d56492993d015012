/*
 * Exercises PaketManager and DownloadHelper against files that Updateserver lays out under its
 * root folder. Each test first writes the server tree, then builds a manager for one package kind
 * and checks listing, download, restoring after a failure, and path checks. The constructor resets
 * the server tree and its registry setting, so server files can only be placed afterwards. Every
 * instance downloads into its own folder in ziel.
 */
using System;
using System.IO;
using System.Linq;
using SyneLin;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Globalization;
using Xunit;

namespace Tests
{
	public class PaketTests
	{
		/// <summary>
		/// A fresh folder per test instance, so downloads from different tests never see each
		/// other's files; nothing deletes it afterwards.
		/// </summary>
		private readonly string ziel = Path.Combine(Path.GetTempPath(), "pakete_" + Guid.NewGuid().ToString("N"));

		public PaketTests()
		{
			Updateserver.Einrichten();
			Directory.CreateDirectory(ziel);
		}

		/// <summary>
		/// Uses the stable patch channel with no visible progress; with Abrufen false the Pakete
		/// list stays empty, as the last assertion of the listing test shows.
		/// </summary>
		private static PaketManager Pakete(FenvitoPaket Paket, bool Abrufen = true)
		{
			return new PaketManager(ProgressDialogNone.Instanz, Paket, PatchKanal.Stabil, Abrufen);
		}

		private string Lesen(string Datei)
		{
			return File.ReadAllText(Path.Combine(ziel, Datei));
		}

		[Fact]
		public void PaketManager_ListetPaketeJeArt()
		{
			// Two versioned folders plus "Datenbank alt"; only 2.0.00 and 2.1.00 are listed, in
			// ascending order, so a folder without a version is skipped.
			Updateserver.Datei("updates.vendor.example/Datenbank/Datenbank 2.1.00/index.txt");
			Updateserver.Datei("updates.vendor.example/Datenbank/Datenbank 2.0.00/index.txt");
			Updateserver.Datei("updates.vendor.example/Datenbank/Datenbank alt/index.txt");
			Updateserver.Datei("updates.vendor.example/Patch/Stabil/Patch 2.1.00.05/Avenue 2.1.00.05/index.txt");
			// The two .xml.bz2 files become subelements with ISO codes GER and ENG, while
			// liesmich.txt is not counted.
			Updateserver.Datei("updates.vendor.example/Sprache/Sprache 2.1.00/Sprache_GER.xml.bz2");
			Updateserver.Datei("updates.vendor.example/Sprache/Sprache 2.1.00/Sprache_ENG.xml.bz2");
			Updateserver.Datei("updates.vendor.example/Sprache/Sprache 2.1.00/liesmich.txt");
			// The Match groups modul, maske, submaske, variante, lng and name split this file name
			// at its underscores, so the name keeps its inner space: 2, 3, 4, 5, GER, "Lohn
			// zettel".
			Updateserver.Datei("updates.vendor.example/Formular/Formular 2.1.00/Formular_2_3_4_5_GER_Lohn zettel.rpt");

			Assert.Equal(new[] { "2.0.00", "2.1.00" }, Pakete(FenvitoPaket.Datenbank).Pakete.Select(p => p.Version.Format(false)).ToArray());
			Assert.Equal("https://updates.vendor.example/Patch/Stabil/Patch 2.1.00.05/Avenue 2.1.00.05", Pakete(FenvitoPaket.Avenue).Pakete.Single().UpdElement.Url);
			Assert.Equal(new[] { IsoCode.GER, IsoCode.ENG }, Pakete(FenvitoPaket.Sprache).Pakete.Single().Unterelemente.Select(u => u.IsoCode).OrderBy(i => i.ID).ToArray());
			UpdElement formular = Pakete(FenvitoPaket.Formular).Pakete.Single().Unterelemente.Single();
			Assert.Equal("2 3 4 5 GER Lohn zettel", string.Join(" ", new[] { "modul", "maske", "submaske", "variante", "lng", "name" }.Select(g => formular.Match.Groups[g].Value)));
			// Zeitstempel follows the time the file was just written; after rounding to the minute
			// it is compared with a two-minute tolerance.
			Assert.Equal(DateTime.UtcNow.RoundMinute(), formular.Zeitstempel, TimeSpan.FromMinutes(2));

			// Patch is rejected by the constructor itself, before anything is listed.
			Assert.Equal("Invalides FenvitoPaket für PaketManager.", Assert.Throws<ArgumentException>(() => Pakete(FenvitoPaket.Patch)).Message);
			Assert.Empty(Pakete(FenvitoPaket.Datenbank, false).Pakete);
		}

		[Fact]
		public void Download_UebernimmtUnveraenderteDateienUndStelltNachFehlerWiederHer()
		{
			const string server = "updates.vendor.example/Datenbank/Datenbank ";
			// Version 2.1.00 gets three zips: Basis with two files (one in the subfolder unter),
			// Skripte, and OPT, whose opt.ini starts empty.
			Updateserver.Paket(server + "2.1.00", ("Basis", "a.txt", "A"), ("Basis", "unter/b.txt", "B"), ("Skripte", "1.sql", "S1"), ("OPT", "opt.ini", ""));
			Updateserver.Paket(server + "2.2.00", ("Basis", "a.txt", "A"), ("Basis", "unter/b.txt", "B"), ("Skripte", "1.sql", "S2"), ("OPT", "opt.ini", ""));
			// 2.2.00 has no Basis.zip, so its unchanged files can only come from the already
			// downloaded 2.1.00 folder, where the hashes match.
			File.Delete(Path.Combine(Updateserver.Wurzel, server + "2.2.00", "Basis.zip"));
			PaketManager pakete = Pakete(FenvitoPaket.Datenbank);

			Assert.Equal(Path.Combine(ziel, "Datenbank 2.1.00"), pakete.Download(ProgressDialogNone.Instanz, pakete.Pakete[0], ziel));
			// A local edit to the optional file, which the next download must keep.
			File.WriteAllText(Path.Combine(ziel, "Datenbank 2.1.00", "opt.ini"), "eigene Einstellung");
			// With Basis.zip gone, the repeated download can only succeed by keeping the files
			// that are already present.
			File.Delete(Path.Combine(Updateserver.Wurzel, server + "2.1.00", "Basis.zip"));
			pakete.Download(ProgressDialogNone.Instanz, pakete.Pakete[0], ziel);
			Assert.Equal("A B S1 eigene Einstellung", string.Join(" ", new[] { "a.txt", "unter/b.txt", "1.sql", "opt.ini" }.Select(d => Lesen("Datenbank 2.1.00/" + d))));
			// Only top-level files are listed: b.txt sits in unter, and index.txt is stored
			// alongside the download.
			Assert.Equal(new[] { "1.sql", "a.txt", "index.txt", "opt.ini" }, Directory.GetFiles(Path.Combine(ziel, "Datenbank 2.1.00")).Select(Path.GetFileName).OrderBy(d => d).ToArray());

			// 2.2.00 takes Basis from the 2.1.00 folder and the new 1.sql content S2, and it
			// carries the edited opt.ini over.
			pakete.Download(ProgressDialogNone.Instanz, pakete.Pakete[1], ziel);
			Assert.Equal("A B S2 eigene Einstellung", string.Join(" ", new[] { "a.txt", "unter/b.txt", "1.sql", "opt.ini" }.Select(d => Lesen("Datenbank 2.2.00/" + d))));

			// Rewrites the 2.2.00 index so that a.txt has a new hash, then deletes Basis.zip,
			// which leaves no source for A2.
			Updateserver.Paket(server + "2.2.00", ("Basis", "a.txt", "A2"));
			File.Delete(Path.Combine(Updateserver.Wurzel, server + "2.2.00", "Basis.zip"));
			Exception fehler = Assert.Throws<Exception>(() => pakete.Download(ProgressDialogNone.Instanz, pakete.Pakete[1], ziel));
			Assert.Contains("Die vorherige Version wurde wiederhergestellt.", fehler.Message);
			// After the failure, the earlier 2.2.00 content A and S2 is back in place.
			Assert.Equal("A S2", Lesen("Datenbank 2.2.00/a.txt") + " " + Lesen("Datenbank 2.2.00/1.sql"));
		}

		[Fact]
		public void Download_LaesstOptionaleDateiImLoginOrdner()
		{
			// Index line: package, hash, size and a backslash path; this OPT entry lies under
			// Login.
			const string index = "OPT\tx\t0\tLogin\\opt.ini";
			Directory.CreateDirectory(Path.Combine(ziel, "Login"));
			File.WriteAllText(Path.Combine(ziel, "Login", "opt.ini"), "eigene Einstellung");
			File.WriteAllText(Path.Combine(ziel, "index.txt"), index);
			// The callback gets each index entry with a target path; here it only writes the
			// index, so no package content arrives and the existing opt.ini must stay untouched.
			new DownloadHelper(ProgressDialogNone.Instanz, (eintrag, pfad) =>
			{
				if (eintrag == DownloadHelper.IndexEntry.Index)
					File.WriteAllText(pfad, index);
			}).Run(ziel, true);
			Assert.Equal("eigene Einstellung", Lesen("Login/opt.ini"));
		}

		[Fact]
		public void Download_DienstInsZielUndNurInnerhalbDesZiels()
		{
			const string server = "updates.vendor.example/Patch/Stabil/Patch 2.1.00.05/Services 2.1.00.05";
			// Services are downloaded straight into ziel, not into a versioned subfolder, as the
			// returned path shows.
			Updateserver.Paket(server, ("Dienst", "FenvitoServices.exe", "EXE"));
			PaketManager dienste = Pakete(FenvitoPaket.Services);

			Assert.Equal(ziel, dienste.Download(ProgressDialogNone.Instanz, dienste.Pakete[0], ziel));
			Assert.Equal("EXE", Lesen("FenvitoServices.exe"));

			// The zip entry now climbs out of ziel while the index names neu.txt; the download
			// must fail with the outside-target message.
			Updateserver.Paket(server, ("Dienst", "../boese.txt", "X"));
			Updateserver.Datei(server + "/index.txt", "Dienst\tx\t1\tneu.txt");
			Assert.Contains("außerhalb des Zielverzeichnisses", Assert.Throws<Exception>(() => dienste.Download(ProgressDialogNone.Instanz, dienste.Pakete[0], ziel)).Message);
			// Now the index itself names the escaping path, and it is rejected by name.
			Updateserver.Datei(server + "/index.txt", "Dienst\tx\t1\t../boese.txt");
			Assert.Contains("Invalider Dateiname im Index: ../boese.txt", Assert.Throws<Exception>(() => dienste.Download(ProgressDialogNone.Instanz, dienste.Pakete[0], ziel)).Message);
			// Neither failed attempt wrote above ziel, and the earlier exe is unchanged.
			Assert.False(File.Exists(Path.Combine(ziel, "..", "boese.txt")));
			Assert.Equal("EXE", Lesen("FenvitoServices.exe"));
		}
	}
}
