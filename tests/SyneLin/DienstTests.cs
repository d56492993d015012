/*
 * These tests cover ServiceManager for the Postbuch service type, using a fresh client database, a
 * prepared update server and the services key under HKLM. The constructor creates a service
 * account and a second user, registers both in the central test setup, and builds the
 * single-client list. It also points DbConnection.Current at the test database and publishes a
 * services package. Finally it clears the backend services folder and the registry key, so no
 * state from earlier runs remains. The tests install, query, start, stop and uninstall through
 * ServiceManager, answer its modal prompts with Dialog.Mit, and check database rows, files and
 * registry values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseLibrary;
using Daten.Services;
using Fenvito.Security.Basis;
using Microsoft.Win32;
using SyneLin;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Benutzerverwaltung;
using Xunit;

namespace Tests
{
	public class DienstTests : IDisposable
	{
		/// <summary>
		/// Every installed service gets a subkey under this HKLM path, named after its service
		/// name.
		/// </summary>
		private const string Schluessel = @"SOFTWARE\Valnefen\FENVITO\Services";
		private readonly Mandantendatenbank db = new Mandantendatenbank("test_dienst");
		/// <summary>
		/// Each test instance gets a unique install folder, so files from another run are never
		/// reused.
		/// </summary>
		private readonly string pfad = Path.Combine(Path.GetTempPath(), "dienst_" + Guid.NewGuid().ToString("N"));
		private readonly MandantenListe liste;

		public DienstTests()
		{
			// The two users differ only in eTyp. Later tests expect the first to be accepted as a
			// service account and the second to be rejected by user validation.
			db.Sql("INSERT INTO mandant (aBezeichnung, aFenvitoVersion) VALUES ('Dienst-Test', '2.1.00')",
				"INSERT INTO user (aUserName, eTyp) VALUES ('dienst', 3), ('anna', 1)");
			Zentrale.Konto(db.Name, "dienst", "geheim");
			Zentrale.Konto(db.Name, "anna", "a");
			liste = Zentrale.Liste(db.Name);
			// The ServiceManager calls use this global connection, and Dispose resets it to null
			// before the database is dropped.
			DbConnection.Current = db.Db;
			Updateserver.Einrichten();
			Updateserver.Paket("updates.vendor.example/Patch/Stabil/Patch 2.1.00.05/Services 2.1.00.05", ("Dienst", "FenvitoServices.exe", "EXE"));
			string dienste = Path.Combine(Path.GetTempPath(), "backend-dienste");
			if (Directory.Exists(dienste))
				Directory.Delete(dienste, true);
			// The false argument makes a missing key a no-op, so a clean machine passes as well.
			Registry.LocalMachine.DeleteSubKeyTree(Schluessel, false);
		}

		public void Dispose()
		{
			DbConnection.Current = null;
			db.Dispose();
		}

		/// <summary>
		/// The list holds exactly one client, so Single cannot fail here. Passing Dienst binds the
		/// manager to an existing service record.
		/// </summary>
		private ServiceManager Manager(FenvitoService Dienst = null)
		{
			return new ServiceManager(liste.MandantEntries.Single(), FenvitoServiceTyp.Postbuch, Dienst);
		}

		/// <summary>
		/// In this setup Install shows exactly one modal prompt, answered with OK. Dialog.Mit fails
		/// the test if the number of prompts differs.
		/// </summary>
		private void Installieren(ServiceManager Manager, string Benutzer = "dienst")
		{
			Dialog.Mit(() => Manager.Install(ProgressDialogNone.Instanz, "Postbuch Test", Benutzer, "geheim", pfad, liste), Dialog.Knopf(DialogResult.OK));
		}

		[Fact]
		public void Install_LegtDienstAnUndStartetStopptEntferntIhn()
		{
			ServiceManager manager = Manager();
			Assert.Equal(ServiceStatus.NotInstalled, manager.GetStatus());
			Installieren(manager);

			Assert.Equal(ServiceStatus.Running, manager.GetStatus());
			Assert.Equal("EXE", File.ReadAllText(Path.Combine(pfad, "FenvitoServices.exe")));
			Assert.Equal("FenvitoPostbuch.1:2:Postbuch Test:2.1.00.05", db.Wert("SELECT CONCAT_WS(':', aServiceName, eTyp, aDisplayName, aVersion) FROM dienst"));
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Schluessel + @"\FenvitoPostbuch.1"))
			{
				// The password is stored encrypted in the registry, and decrypting it must return
				// the plain value that was passed to Install.
				Assert.Equal("dienst geheim test_dienst localhost 3306 MySQL", string.Join(" ", key.GetValue("user"), PublicCryptoClass.DecryptStringBase64((string)key.GetValue("password")),
					key.GetValue("database"), key.GetValue("host"), key.GetValue("port"), key.GetValue("interface")));
			}
			// The second Install on the same manager throws before any prompt appears, so it is
			// called without Dialog.Mit.
			Assert.Equal("Service already installed.", Assert.Throws<InvalidOperationException>(() => manager.Install(ProgressDialogNone.Instanz, "X", "dienst", "geheim", pfad, liste)).Message);

			ServiceManager.StopAllServices(ProgressDialogNone.Instanz, new[] { manager });
			Assert.Equal(ServiceStatus.Stopped, manager.GetStatus());
			ServiceManager.StartAllServices(ProgressDialogNone.Instanz, new[] { manager });
			manager.Stop();
			// The stop is awaited before Uninstall, which then reports success with true.
			manager.WaitStopped(true, true);
			Assert.True(manager.Uninstall(ProgressDialogNone.Instanz));
			Assert.Equal(ServiceStatus.NotInstalled, manager.GetStatus());
			Assert.Null(Registry.LocalMachine.OpenSubKey(Schluessel + @"\FenvitoPostbuch.1"));
			Assert.Equal("0", db.Wert("SELECT COUNT(*) FROM dienst"));
			// Afterwards no system service may be registered at all.
			Assert.Empty(System.ServiceProcess.ServiceController.GetServices());
		}

		[Fact]
		public void Install_PrueftNameBenutzerVersionUndPaket()
		{
			// The existing row and registry key already claim the service account for another
			// service, which produces the 'already assigned' message below.
			db.Sql("INSERT INTO dienst VALUES ('FenvitoAutomatisierung.1', 1, 'Alt', '/tmp', 'ANDERER', '-', '')");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Schluessel + @"\FenvitoAutomatisierung.1"))
				key.SetValue("user", "dienst");
			ServiceManager manager = new ServiceManager(new MandantenListe().MandantEntries.Single(), FenvitoServiceTyp.Postbuch);
			Func<string, string, string> install = (name, benutzer) =>
				Assert.ThrowsAny<Exception>(() => manager.Install(ProgressDialogNone.Instanz, name, benutzer, benutzer == "anna" ? "a" : "geheim", pfad, liste)).Message;

			Assert.Equal("Kein Anzeigename angegeben!", install("", "dienst"));
			Assert.Equal("Kein Benutzer angegeben!", install("Postbuch", ""));
			Assert.StartsWith("Benutzervalidierung fehlgeschlagen.\n\nEin Benutzer vom Typ 'Benutzer' kann sich nicht an FENVITO Services anmelden.", install("Postbuch", "anna"));
			Assert.EndsWith("Der Benutzer 'dienst' ist bereits dem Dienst 'FENVITO Automatisierung' hinterlegt.", install("Postbuch", "dienst"));

			db.Sql("INSERT INTO user (aUserName, eTyp) VALUES ('zweiter', 3)");
			Zentrale.Konto(db.Name, "zweiter", "geheim");
			// The update server is set up again with only an empty stable folder. The only package
			// then sits in the prerelease channel and lacks the executable, so the install fails
			// on the missing file. Once that package is deleted, no package is offered at all.
			Updateserver.Einrichten();
			Directory.CreateDirectory(Updateserver.Wurzel + "/updates.vendor.example/Patch/Stabil");
			Updateserver.Paket("updates.vendor.example/Patch/Praerelease/Patch 2.1.00.05/Services 2.1.00.05", ("Dienst", "liesmich.txt", "-"));
			Assert.Contains("FenvitoServices.exe' existiert nicht.", Assert.Throws<Exception>(() => Installieren(manager, "zweiter")).Message);
			Directory.Delete(Updateserver.Wurzel + "/updates.vendor.example/Patch/Praerelease/Patch 2.1.00.05", true);
			Assert.Equal("Installation nicht möglich, da derzeit kein Paket für FENVITO Postbuch zum Download bereitgestellt wird.", install("Postbuch", "zweiter"));
			Assert.False(manager.IsInstalled);

			// Lowering the client's version to 2.0.00 makes the constructor itself throw, because
			// this service type requires at least 2.1.00.00.
			db.Sql("UPDATE mandant SET aFenvitoVersion='2.0.00'");
			Assert.Equal("Der Service FENVITO Postbuch wird erst ab Version 2.1.00.00 unterstützt.", Assert.Throws<Exception>(() => new ServiceManager(new MandantenListe().MandantEntries.Single(), FenvitoServiceTyp.Postbuch)).Message);
		}

		[Fact]
		public void GetStatus_UnterscheidetPcUndZustand()
		{
			ServiceManager anderer = Manager(new FenvitoService(FenvitoServiceTyp.Postbuch, true) { ServiceName = "FenvitoPostbuch.7", DisplayName = "Fremd", ServicePath = pfad, PcName = "ANDERER", PcIdentifier = "-" });
			anderer.FenvitoService.Save();
			Assert.Equal(ServiceStatus.InstalledOtherPC, anderer.GetStatus());
			Assert.Equal("Der Service wurde von einem anderen PC aus installiert!", Assert.Throws<InvalidOperationException>(() => anderer.Start()).Message);
			Assert.False(Dialog.Mit(() => anderer.Uninstall(ProgressDialogNone.Instanz), Dialog.Knopf(DialogResult.No)));
			Assert.True(Dialog.Mit(() => anderer.Uninstall(ProgressDialogNone.Instanz), Dialog.Knopf(DialogResult.Yes)));
			Assert.Equal("0", db.Wert("SELECT COUNT(*) FROM dienst"));

			ServiceManager hier = Manager(new FenvitoService(FenvitoServiceTyp.Postbuch, true) { ServiceName = "FenvitoPostbuch.8", PcName = Environment.MachineName,
				PcIdentifier = WindowsControlLibrary.Misc.UniqueComputerInfo.GetMacAddress() });
			Assert.Equal(ServiceStatus.NotFound, hier.GetStatus());
			// The status file is written by hand here; its text PAUSED maps to Paused and
			// START_PENDING to Pending.
			string status = Path.Combine(Path.GetTempPath(), "backend-dienste", "FenvitoPostbuch.8", "status");
			Directory.CreateDirectory(Path.GetDirectoryName(status));
			File.WriteAllText(status, "PAUSED");
			Assert.Equal(ServiceStatus.Paused, hier.GetStatus());
			File.WriteAllText(status, "START_PENDING");
			Assert.Equal(ServiceStatus.Pending, hier.GetStatus());
		}

		[Fact]
		public void Login_PrueftBenutzerVersionUndLizenz()
		{
			// The database version is set to match the application version, so the first Login can
			// fail only on the license.
			db.Sql("UPDATE mandant SET aFenvitoVersion='" + CurrentAnwendung.Version.Format(false) + "'");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Schluessel + @"\FenvitoPostbuch.9"))
			{
				key.SetValue("user", "dienst");
				key.SetValue("password", PublicCryptoClass.EncryptStringBase64("geheim"));
				key.SetValue("database", db.Name);
				key.SetValue("host", "localhost");
				key.SetValue("port", 3306u);
				key.SetValue("interface", "MySQL");
			}
			// The connection is cleared so the test can check that a failed Login leaves no
			// connection behind.
			DbConnection.Current = null;

			// A Login that fails the license check must leave neither a current user nor a
			// connection. An unknown service name fails before any connection is made, because its
			// registry key is missing.
			Assert.Contains("Lizenz", Assert.Throws<UnauthorizedAccessException>(() => ServiceManager.Login("FenvitoPostbuch.9")).Message);
			Assert.Null(User.Current);
			Assert.Null(DbConnection.Current);
			Assert.StartsWith("Registry-Eintrag für Dienst 'fehlt' existiert nicht.", Assert.Throws<InvalidOperationException>(() => ServiceManager.Login("fehlt")).Message);

			// TestModus supplies type, host, database, user and password directly, so Login(null)
			// needs no registry key. Because it is static, finally resets it to null to keep it
			// from leaking into other tests.
			ServiceManager.TestModus = (FenvitoServiceTyp.Postbuch, "localhost", db.Name, "anna", "a");
			try
			{
				Assert.Equal("Ein Benutzer vom Typ 'Benutzer' kann sich nicht an Services anmelden. Der Typ muss 'Service' sein.",
					Assert.Throws<InvalidOperationException>(() => ServiceManager.Login(null)).Message);
				ServiceManager.TestModus = (FenvitoServiceTyp.Postbuch, "localhost", db.Name, "dienst", "geheim");
				db.Sql("UPDATE mandant SET aFenvitoVersion='1.9.00'");
				// The stored version 1.9.00 appears in the message padded to four parts, as
				// 1.9.00.00.
				Assert.StartsWith("Die Datenbank-Version '1.9.00.00' weicht von der Anwendungs-Version", Assert.Throws<InvalidOperationException>(() => ServiceManager.Login(null)).Message);
				Assert.Null(User.Current);
			}
			finally
			{
				ServiceManager.TestModus = null;
			}

			// A new User becomes User.Current, and Logout(null, true) must clear both the user and
			// the global connection.
			User benutzer = new User(db.Name, "localhost", 3306, DatabaseLibrary.DB_INTERFACE.MySQL, "dienst", "geheim", true, false);
			Assert.Same(benutzer, User.Current);
			ServiceManager.Logout(null, true);
			Assert.Null(User.Current);
			Assert.Null(DbConnection.Current);
		}
	}
}
