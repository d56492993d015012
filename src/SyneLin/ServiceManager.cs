/*
 * Installs, starts, stops, waits for and uninstalls a Windows service tied to one MandantEntry,
 * and logs a service process into the database. A ServiceManager wraps a MandantEntry, a service
 * type and an optional service record; a null record means "not installed". Install validates the
 * account, picks a free service name, downloads the matching package, registers the service with
 * sc.exe, then writes the connection data and encrypted password to a per-service registry key
 * under HKLM. The static Login later reads those same registry values back by service name. The
 * static helpers run Stop or Start over many managers, then wait until every service has stopped
 * and released its executable.
 */
using Daten;
using Daten.Services;
using DatabaseLibrary;
using Tools._Betriebssystem;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Benutzerverwaltung;
using Fenvito.Security;
using Fenvito.Security.Basis;

namespace SyneLin
{
	public class ServiceManager
	{
		/// <summary>
		/// When set, Login takes host, database, user and passcode from this tuple, with port 3306
		/// and MySQL, instead of reading the per-service registry key.
		/// </summary>
		public static (FenvitoServiceTyp TestModus, string Host, string Datenbank, string FenvitoUser, string FenvitoPasscode)? TestModus;

		public ServiceManager(MandantEntry MandantEntry, FenvitoServiceTyp FenvitoServiceTyp, FenvitoService FenvitoService = null)
		{
			this.MandantEntry = MandantEntry;
			this.FenvitoServiceTyp = FenvitoServiceTyp;
			this.FenvitoService = FenvitoService;

            // The database is verified only if it has not been verified yet, so a failed
            // interactive check aborts construction. The service type must also support the
            // database version, or the constructor throws.
            if (!MandantEntry.DatabaseVerified && !MandantEntry.VerifyDatabase(out DbConnectionRaw Connection, cancel: true, showSuccessMessage: true)) throw new Exception("Anmeldung an der Datenbank fehlgeschlagen.");
            if (MandantEntry.DatenbankVersion < FenvitoServiceTyp.SupportedMinVersion) throw new Exception("Der Service " + FenvitoServiceTyp.Bezeichnung + " wird erst ab Version " + VersionHelper.Format(FenvitoServiceTyp.SupportedMinVersion) + " unterstützt.");
        }

		public FenvitoServiceTyp FenvitoServiceTyp { get; }

		public MandantEntry MandantEntry { get; }

		public FenvitoService FenvitoService { get; private set; }

		public bool IsInstalled => FenvitoService != null;

		/// <summary>
		/// Returns false when nothing is installed, so GetStatus and the Start and Stop guards
		/// treat "not installed" before "other PC".
		/// </summary>
		public bool IsInstallerPc => FenvitoService?.IsInstallerPc ?? false;

		private void CheckAdminRights()
		{
			var IsAdmin = true;
			using (WindowsIdentity WindowsIdentity = WindowsIdentity.GetCurrent())
			{
				IsAdmin = new WindowsPrincipal(WindowsIdentity).IsInRole(WindowsBuiltInRole.Administrator);
			}
			if (!IsAdmin) throw new InvalidOperationException("Administrator-Berechtigungen erforderlich. Starten Sie das Programm neu mit Administrator-Berechtigungen.");
        }

		public ServiceStatus GetStatus()
		{
			// The order of checks matters. A service installed from another PC has no entry in
			// this machine's service control manager, so it is reported as InstalledOtherPC before
			// any query is made.
			if (!IsInstalled) return ServiceStatus.NotInstalled;
			if (!IsInstallerPc) return ServiceStatus.InstalledOtherPC;
			try
			{
				using var Controller = new ServiceController(FenvitoService.ServiceName);
				switch (Controller.Status)
				{
					case ServiceControllerStatus.Running:
						return ServiceStatus.Running;
					case ServiceControllerStatus.Stopped:
						return ServiceStatus.Stopped;
					case ServiceControllerStatus.Paused:
						return ServiceStatus.Paused;
					// StartPending, StopPending, ContinuePending and PausePending all fall into
					// Pending.
					default:
						return ServiceStatus.Pending;
                }
			}
			catch (Exception)
			{
				// A failing controller query, for example because the service name is not
				// registered locally, is reported as NotFound instead of throwing.
				return ServiceStatus.NotFound;
			}
		}

		/// <summary>
		/// Installiert einen Dienst für FENVITO.
		/// </summary>
		public void Install(IProgressDialog ProgressDialog, string DisplayName, string FenvitoUser, string Passwort, string ServicePath, MandantenListe mandantenListe)
		{
			if (IsInstalled) throw new InvalidOperationException("Service already installed.");
            if (string.IsNullOrEmpty(DisplayName)) throw new InvalidOperationException("Kein Anzeigename angegeben!");
            if (string.IsNullOrEmpty(FenvitoUser)) throw new InvalidOperationException("Kein Benutzer angegeben!");

            using (ProgressDialog.UseIndefinit("Installation wird durchgeführt"))
			{
				CheckAdminRights();

                // Fenvito-Benutzer validieren
                try
                {
                    // The login name and password are turned into the database credentials used to
                    // open a separate raw connection. That connection only reads the user's type
                    // and is closed in the finally block.
                    User.GetCryptedUser(MandantEntry.Datenbank, FenvitoUser, Passwort, out _, out var Benutzername, out var Passwortanhang);
                    var DB = new DbConnectionRaw(MandantEntry.Interface, MandantEntry.Datenbank, MandantEntry.Host, MandantEntry.Port, Benutzername, Passwortanhang);
                    try
                    {
                        var Benutzertyp = EnumWrapper.GetByID<Benutzertyp>(Convert.ToInt32(DB.getScalar("SELECT eTyp FROM user WHERE aUserName=@User", new Parameter[] { new Parameter("User", FenvitoUser) })));
                        if (Benutzertyp != WindowsControlLibrary.Benutzerverwaltung.Benutzertyp.Service) throw new InvalidOperationException($"Ein Benutzer vom Typ '{Benutzertyp?.Bezeichnung}' kann sich nicht an {FenvitoPaket.Services} anmelden. Der Typ muss '{WindowsControlLibrary.Benutzerverwaltung.Benutzertyp.Service.Bezeichnung}' sein.");
                    }
                    finally
                    {
                        DB.Close();
                    }
                    // Dienst-Benutzer Registrierung prüfen
                    foreach (var FenvitoService in MandantEntry.FenvitoServices.Values)
                    {
                        // Each existing service stores its account under its own registry key.
                        // Giving the same account to a second service throws. A missing key yields
                        // null through ?. and compares as an empty string.
                        using (var Registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valnefen\FENVITO\Services\" + FenvitoService.ServiceName))
                        {
                            if (FenvitoUser == (Registry?.GetValue("user", string.Empty).ToString() ?? string.Empty)) throw new InvalidOperationException("Der Benutzer '" + FenvitoUser + "' ist bereits dem Dienst '" + FenvitoService.FenvitoServiceTyp.Bezeichnung + "' hinterlegt.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any validation failure, including the type and duplicate checks above, is
                    // rethrown with this prefix and the original as inner exception.
                    throw new Exception("Benutzervalidierung fehlgeschlagen.\n\n" + ex.Message, ex);
                }

                try
				{
					// The record is assigned before the name is built, because RunScProcess and
					// the catch below depend on FenvitoService being set.
					FenvitoService = new FenvitoService(FenvitoServiceTyp, true);
					// The next free suffix comes from both locally registered services and this
					// mandant's recorded services whose names start with the type key. For
					// example, with UniqueKey "K" and existing "K.2" and "K.7", the maximum is 7
					// and the name becomes "K.8". A non-numeric suffix counts as 0, and with no
					// matches the name is "K.1".
					FenvitoService.ServiceName = FenvitoServiceTyp.UniqueKey + "." + (ServiceController.GetServices().Select(s => s.ServiceName).Concat(MandantEntry.FenvitoServices.Values.Select(s => s.ServiceName)).Where(w => w?.StartsWith(FenvitoServiceTyp.UniqueKey) ?? false).Select(s => (int.TryParse(s.Substring(FenvitoServiceTyp.UniqueKey.Length + 1), out var intVal) ? intVal : 0)).DefaultIfEmpty(0).Max(m => m) + 1).ToString();
					FenvitoService.DisplayName = DisplayName;
					FenvitoService.ServicePath = ServicePath?.TrimEnd('\\') ?? string.Empty;
					FenvitoService.PcName = Environment.MachineName;
					FenvitoService.PcIdentifier = WindowsControlLibrary.Misc.UniqueComputerInfo.GetMacAddress();

					Directory.CreateDirectory(FenvitoService.ServicePath);

					var Pakete = new PaketManager(ProgressDialog, FenvitoPaket.Services, MandantEntry.PatchKanal, true);
					// Takes the last package whose version equals the database version exactly. If
					// none is found on the mandant's channel, the prerelease channel is searched,
					// then the test channel if test access is granted.
					Pakete.SelectedPaket = Pakete.Pakete.Where(w => VersionHelper.Convert(w.Version) == VersionHelper.Convert(MandantEntry.DatenbankVersion)).LastOrDefault();
					if (Pakete.SelectedPaket == null && MandantEntry.PatchKanal != PatchKanal.Prärelease)
					{
						Pakete = new PaketManager(ProgressDialog, FenvitoPaket.Services, PatchKanal.Prärelease, true);
						Pakete.SelectedPaket = Pakete.Pakete.Where(w => VersionHelper.Convert(w.Version) == VersionHelper.Convert(MandantEntry.DatenbankVersion)).LastOrDefault();
					}
					if (Pakete.SelectedPaket == null && MandantEntry.PatchKanal != PatchKanal.Test && UpdHelper.TestKanalZugriff)
					{
						Pakete = new PaketManager(ProgressDialog, FenvitoPaket.Services, PatchKanal.Test, true);
						Pakete.SelectedPaket = Pakete.Pakete.Where(w => VersionHelper.Convert(w.Version) == VersionHelper.Convert(MandantEntry.DatenbankVersion)).LastOrDefault();
					}
					if (Pakete.SelectedPaket == null) throw new Exception("Installation nicht möglich, da derzeit kein Paket für " + FenvitoServiceTyp.Bezeichnung + " zum Download bereitgestellt wird.");

					try
					{
						// Log entries are cached during the download. If the download throws and
						// the cache holds entries, the exception is reported before being
						// rethrown, and the cache is always ended.
						ProtokollCache.BeginCache(false);
						PaketManager.ManageDownload(ProgressDialog, new List<MandantEntry> { MandantEntry }, new Dictionary<FenvitoPaket, PaketManager> { { Pakete.FenvitoPaket, Pakete } }, mandantenListe, FenvitoService);
					}
					catch (Exception ex)
					{
						if (!ProtokollCache.IsEmpty) VerweisManager.SendException(ex);
						throw;
					}
					finally { ProtokollCache.EndCache(); }


					var ExePath = Path.Combine(FenvitoService.ServicePath, FenvitoPaket.Services.ExeDatei);
					// The executable must exist after the download, because sc create registers
					// this exact path.
					if (!File.Exists(ExePath)) throw new Exception("Die Datei '" + ExePath + "' existiert nicht. Möglicherweise ist der Download fehlgeschlagen.");
					// Registers the service with delayed automatic start under the generated
					// ServiceName.
					RunScProcess("create", "Service installieren", "binpath= \"" + ExePath + "\"", "displayname= \"" + FenvitoService.DisplayName + "\"", "start= delayed-auto");
					using (var Registry = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO\Services\" + FenvitoService.ServiceName))
					{
						// Login reads these value names back ("user", "password", "database",
						// "host", "port", "interface"), so they must stay in step with it. The
						// password is stored only in encrypted Base64 form.
						Registry.SetValue("user", FenvitoUser);
                        Registry.SetValue("password", PublicCryptoClass.EncryptStringBase64(Passwort));
                        Registry.SetValue("database", MandantEntry.Datenbank);
						Registry.SetValue("host", MandantEntry.Host);
						Registry.SetValue("port", MandantEntry.Port);
						Registry.SetValue("interface", MandantEntry.Interface.ToString());
					}
					using (var RegistryLM = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
					{
						using (var RegistryCU = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
						{
							// Copies the installing user's connection settings into the
							// machine-wide key. Each value falls back to the default shown when
							// the user key lacks it.
							RegistryLM.SetValue("Server", RegistryCU.GetValue("Server", ""));
							RegistryLM.SetValue("Database", RegistryCU.GetValue("Database", "mandanten"));
							RegistryLM.SetValue("Interface", RegistryCU.GetValue("Interface", DB_INTERFACE.MySQL.ToString()));
							RegistryLM.SetValue("Port", RegistryCU.GetValue("Port", 3306u));
							RegistryLM.SetValue("User", RegistryCU.GetValue("User", "client"));
						}
					}
					// The record is saved, the mandant's service list is reloaded so the new entry
					// is included, and the service is then started.
					FenvitoService.Save();
					MandantEntry.FenvitoServices = FenvitoService.Load();
					Start();
				}
				catch
				{
					// Resetting the record makes IsInstalled false again for this manager before
					// the error propagates.
					FenvitoService = null;
					throw;
				}
			}
		}

		private void RunScProcess(string ScCommand, string DisplayName, params string[] ScArgs)
		{
			// A null argument list becomes empty, so the command line ends after the quoted
			// service name.
			ScArgs = ScArgs ?? new string[0];
			if (FenvitoService == null) throw new InvalidOperationException("FenvitoService not defined.");
            // Builds a command line of the form sc.exe <command> "<ServiceName>" <args>.
            ProcessHelper.RunProcess("sc.exe " + ScCommand + " \"" + FenvitoService.ServiceName + "\" " + string.Join(" ", ScArgs), DisplayName);
		}

		public void Start()
		{
			if (!IsInstalled) throw new InvalidOperationException("Service not installed.");
			if (!IsInstallerPc) throw new InvalidOperationException("Der Service wurde von einem anderen PC aus installiert!");
			RunScProcess("start", "Service starten");
		}

		public void Stop()
		{
			if (!IsInstalled) throw new InvalidOperationException("Service not installed.");
			if (!IsInstallerPc) throw new InvalidOperationException("Der Service wurde von einem anderen PC aus installiert!");
			RunScProcess("stop", "Service beenden");
		}

		public void WaitStopped(bool CheckStatus, bool CheckExeDatei)
		{
			if (!IsInstalled) throw new InvalidOperationException("Service not installed.");
			if (!IsInstallerPc) throw new InvalidOperationException("Der Service wurde von einem anderen PC aus installiert!");
			// The executable path is built the same way as in Install.
			var ExePath = Path.Combine(FenvitoService.ServicePath, FenvitoPaket.Services.ExeDatei);
			// The loop allows up to 40 attempts with a one-second pause between failures, so about
			// 39 seconds in all. The 40th failure rethrows the last exception.
			int Count = 1;
			while (true)
			{
				try
				{
					if (CheckStatus)
					{
						var Status = GetStatus();
						if (Status != ServiceStatus.Stopped) throw new Exception($"Der Service '{ FenvitoService.DisplayName }' wurde nicht ordnungsgemäß beendet (Status { Status.Bezeichnung}).");
					}
					if (CheckExeDatei)
					{
						try
						{
							// Opening the executable for writing succeeds only when no running
							// process still holds it.
							using (var F = File.OpenWrite(ExePath)) { }
						}
						catch (Exception ex)
						{
							throw new Exception($"Die Datei '{ ExePath }' des Services '{ FenvitoService.DisplayName }' wird derzeit noch von einem anderen Service verwendet. Stellen Sie sicher, dass jeder Mandant einen eigenen Service-Installationspfad besitzt. { ex.Message}", ex);
						}
					}
					// Both requested checks passed, so waiting ends.
					break;
				}
				catch (Exception)
				{
					if (Count >= 40) throw;
					Thread.Sleep(1000);
					Count++;
				}
			}
		}

		public bool Uninstall(IProgressDialog ProgressManager)
		{
			if (!IsInstalled) throw new InvalidOperationException("Service not installed.");
			using (ProgressManager.UseIndefinit("Deinstallation wird durchgeführt"))
			{
				// A service installed elsewhere cannot be removed from this PC. The user may only
				// confirm removal of the database entry, and any answer other than Yes returns
				// false with nothing changed.
				if (!IsInstallerPc)
				{
                    if (VerweisManager.SendMessage("Der Service '" + FenvitoService.DisplayName + "' wurde von einem anderen PC (" + FenvitoService.PcName + ") installiert.\n\nService-Eintrag trotzdem aus der Datenbank entfernen?", MessageType: MessageType.Question, MessageOptions: MessageOptions.NoYesCancel) != MessageOption.Yes) return false;
				}
                else
                {
					CheckAdminRights();
                    // A running service is stopped before sc delete.
                    if (GetStatus() == ServiceStatus.Running) Stop();
                    try
                    {
                        RunScProcess("delete", "Service deinstallieren");
                    }
                    catch (Exception ex)
                    {
                        // If sc delete fails, the user decides whether to remove the database
                        // entry anyway. Declining returns false and keeps the record.
                        if (VerweisManager.SendMessage(ex.Message + "\n\nService-Eintrag trotzdem aus der Datenbank entfernen?", MessageType: MessageType.Question, MessageOptions: MessageOptions.NoYesCancel) != MessageOption.Yes) return false;
                    }
                    try
                    {
                        // Errors while removing the per-service registry key are ignored, so a
                        // missing key does not block uninstalling.
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Valnefen\FENVITO\Services\" + FenvitoService.ServiceName);
                    }
                    catch { }
                }
				// Reached only on confirmed or successful removal. The record is deleted, this
				// manager becomes "not installed", and the mandant's list is reloaded.
				FenvitoService.Delete();
				FenvitoService = null;
				MandantEntry.FenvitoServices = Daten.Services.FenvitoService.Load();
				return true;
            }
		}

		public static MainLizenz Login(string ServiceName)
		{
			// Only one login per process is allowed, and an existing current user makes this
			// throw.
			if (User.Current != null) throw new InvalidOperationException("Es ist bereits ein Benutzer angemeldet.");

			MainLizenz MainLizenz = null;
			try
			{
				MainLizenz.OpenInitLizenz();
				User User;
				if (TestModus.HasValue)
				{
					User = new User(TestModus.Value.Datenbank, TestModus.Value.Host, 3306u, DB_INTERFACE.MySQL, TestModus.Value.FenvitoUser, TestModus.Value.FenvitoPasscode, true, false);
				}
				else
				{
					using (var P = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valnefen\FENVITO\Services\" + ServiceName))
					{
						// Without the key written by Install, there are no credentials to use, so
						// the service must be installed again.
						if (P == null) throw new InvalidOperationException($"Registry-Eintrag für Dienst '{ServiceName}' existiert nicht. Service muss neu installiert werden.");

						User = new User(P.GetValue("database").ToString(),
										P.GetValue("host").ToString(),
										Convert.ToUInt32(P.GetValue("port")),
										Enum.TryParse<DB_INTERFACE>(P.GetValue("interface").ToString(), true, out var IFace) ? IFace : DB_INTERFACE.UNDEFINED,
										P.GetValue("user").ToString(),
										PublicCryptoClass.DecryptStringBase64(P.GetValue("password").ToString()), true, false);
					}
				}
				// Only accounts of the Service user type may run as a service, the same rule
				// Install enforces.
				if (User.Benutzertyp != Benutzertyp.Service) throw new InvalidOperationException($"Ein Benutzer vom Typ '{User.Benutzertyp?.Bezeichnung}' kann sich nicht an Services anmelden. Der Typ muss '{Benutzertyp.Service.Bezeichnung}' sein.");
				if (DbConnection.Current.State != ConnectionState.Open) throw new InvalidOperationException("Datenbankverbindung nicht geöffnet");
				var DbVersion = VersionHelper.TryParse(DbConnection.Current.gettext("SELECT aFenvitoVersion FROM mandant"));
				// The database version must equal the running application's version exactly. Any
				// mismatch, or an unparsable version, stops the login.
				if (DbVersion != VersionHelper.Convert(CurrentAnwendung.Version)) throw new InvalidOperationException("Die Datenbank-Version '" + (DbVersion != null ? VersionHelper.Format(DbVersion) : null) + "' weicht von der Anwendungs-Version '" + VersionHelper.Format(CurrentAnwendung.Version, true) + "' ab.");

				MainLizenz = new MainLizenz(User);
                MainLizenz.Init(false, out _);
            }
			catch
			{
				// Any failure undoes partial work through Logout, then the original exception is
				// rethrown.
				Logout(MainLizenz, false);
				throw;
			}
			return MainLizenz;
		}

		public static void Logout(MainLizenz MainLizenz, bool CloseConnection)
		{
			// Errors during cleanup are swallowed, so Logout never throws. This lets Login's catch
			// block rethrow the original error.
			try
			{
				MainLizenz?.Dispose();
				MainLizenz = null;
				Lizenzen.Free(CloseConnection);
				User.Current?.LogoutEx(true);
			}
			catch
			{ }
		}

		public static void StopAllServices(IProgressDialog ProgressDialog, IEnumerable<ServiceManager> Services)
		{
			// Only services reported as Running are handled. An empty result skips both progress
			// dialogs.
			var Svc = Services.Where(w => w.GetStatus() == ServiceStatus.Running).ToList();
			if (Svc.Count > 0)
			{
				using (var Progress = ProgressDialog.UseIncrement(Svc.Count, "Services", "werden beendet", 0))
				{
					foreach (var S in Svc)
					{
						Progress.BeginIncrement(S.FenvitoService.DisplayName);
						S.Stop();
						VerweisManager.SendMessage("Service '" + S.FenvitoService.DisplayName + "' wurde beendet.");
					}
				}
				using (ProgressDialog.UseIndefinit("Warten bis Services beendet"))
				{
					// Waiting runs in two passes: first until every service reports Stopped, then
					// until every executable can be opened for writing. Each pass may wait up to
					// about 39 seconds per service.
					foreach (var S in Svc) S.WaitStopped(true, false);
					foreach (var S in Svc) S.WaitStopped(false, true);
				}
			}
		}

		public static void StartAllServices(IProgressDialog ProgressDialog, IEnumerable<ServiceManager> Services)
		{
			// Only services reported as Stopped are started. Services that are paused, pending,
			// not found or installed elsewhere are skipped.
			var Svc = Services.Where(w => w.GetStatus() == ServiceStatus.Stopped).ToList();
			using (var Progress = ProgressDialog.UseIncrement(Svc.Count, "Services", "werden gestartet", 0))
			{
				foreach (var S in Svc)
				{
					Progress.BeginIncrement(S.FenvitoService.DisplayName);
					S.Start();
					VerweisManager.SendMessage("Service '" + S.FenvitoService.DisplayName + "' wurde gestartet.");
				}
			}
		}
	}
}
