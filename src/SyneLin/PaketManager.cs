/*
 * Lists the program packages on the update server, downloads and unpacks them into local
 * directories, and applies the selected packages to every client (Mandant). A PaketManager is
 * built per package kind and fetches its remote list when constructed. The caller then sets
 * SelectedPaket. ManageDownload takes these managers keyed by kind and keeps only the ones with a
 * selection. An Admin selection installs the new build and ends the process. Otherwise, for each
 * client it swaps the main database connection, then runs the database update, Avenue deployment
 * and stamping, language import, form import and service redeployment, and finally restores the
 * connection. AdminCheckUpdate is the entry point for updating the admin tool itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Globalization;
using WindowsControlLibrary.Misc;
using Daten;
using Tools._Betriebssystem;
using DatabaseLibrary;
using Daten.Services;

namespace SyneLin
{
	/// <summary>
	/// Holds the remote package list for one package kind and the package chosen from it; several
	/// instances are combined in ManageDownload.
	/// </summary>
	public class PaketManager
	{
		/// <summary>
		/// Erstellt den Paket-Manager für das gewünschte Programmpaket.
		/// </summary>
		/// <param name="FenvitoPaket">Gewünschtes Programmpaket</param>
		/// <param name="Request">Die Pakete vom Update-Server abrufen.</param>
		public PaketManager(IProgressDialog ProgressDialog, FenvitoPaket FenvitoPaket, PatchKanal PatchKanal, bool Request = true)
		{
			this.FenvitoPaket = FenvitoPaket;
			this.PatchKanal = PatchKanal;
			// Only these six kinds are accepted; any other kind throws before anything is
			// requested from the server.
			if (FenvitoPaket != Tools.FenvitoPaket.Datenbank &&
				FenvitoPaket != Tools.FenvitoPaket.Avenue &&
				FenvitoPaket != Tools.FenvitoPaket.Services &&
				FenvitoPaket != Tools.FenvitoPaket.Admin &&
				FenvitoPaket != Tools.FenvitoPaket.Sprache &&
				FenvitoPaket != Tools.FenvitoPaket.Formular)
			{
				throw new ArgumentException("Invalides FenvitoPaket für PaketManager.");
			}
			// With Request false, Pakete stays the empty list for the life of the instance,
			// because the listing is only fetched here.
			if (Request)
			{
				this.Request(ProgressDialog);
			}
		}

		/// <summary>
		/// Filled by Request in ascending Version order; it is never null.
		/// </summary>
		public List<Paket> Pakete { get; private set; } = new List<Paket>();

		public FenvitoPaket FenvitoPaket { get; }

		public PatchKanal PatchKanal { get; }

		/// <summary>
		/// Null means nothing is to be installed for this kind; ManageDownload drops managers whose
		/// selection is null.
		/// </summary>
		public Paket SelectedPaket { get; set; }

		private void Request(IProgressDialog ProgressDialog)
		{
			// Shows an indefinite progress message for the whole listing; disposing the returned
			// object ends it.
			using (ProgressDialog.UseIndefinit(Sprachtools.Translate("Pakete für {0} werden abgerufen", FenvitoPaket.Bezeichnung)))
			{
				string folder = $"https://updates.vendor.example/{FenvitoPaket.PaketKey}";
				var fenvitoPaket = FenvitoPaket;
				// Patch kinds are listed from the shared Patch folder, in the subfolder of the
				// chosen channel, using the Patch file pattern.
				if (FenvitoPaket.Flags.HasFlag(FenvitoPaket.PaketFlags.IstPatch))
				{
					folder = $"https://updates.vendor.example/{Tools.FenvitoPaket.Patch.PaketKey}/{PatchKanal.UpdFolder}";
					fenvitoPaket = Tools.FenvitoPaket.Patch;
				}

				// Each Paket still gets this manager's own kind, so for patch kinds its
				// constructor extends the Url with the versioned package name. For Sprache and
				// Formular the constructor browses the server once more per package.
				Pakete = UpdHelper.BrowseDirectory(folder, fenvitoPaket.GetPaketPattern()).Select(s => new Paket(FenvitoPaket, s)).OrderBy(o => o.Version).ToList();
			}
		}

		/// <summary>
		/// Finds local subdirectories named "&lt;PaketKey&gt; &lt;version&gt;", parses the version
		/// from the text after the key and space, drops names that do not parse and sorts
		/// ascending. A folder whose name lacks the space after the key is ignored.
		/// </summary>
		private List<(DirectoryInfo IO, Version version)> GetLocalDirectories(string TargetDirectory)
		{
			return new DirectoryInfo(TargetDirectory).GetDirectories().Where(w => w.Name.StartsWith(FenvitoPaket.PaketKey + " "))
				.Select(s => (s, Tools.VersionHelper.TryParseBegin(s.Name.Substring(FenvitoPaket.PaketKey.Length + 1), FenvitoPaket.HasRevision)))
				.Where(w => w.Item2 != null).OrderBy(o => o.Item2).ToList();
		}

		/// <summary>
		/// Lädt das gewählte Fenvito-Programmpaket herunter. Der Download erfolgt bei Diensten in das Stammverzeichnis,
		/// sonst in ein versioniertes Unterverzeichnis.
		/// </summary>
		/// <returns>Zielverzeichnis des Downloads.</returns>
		public string Download(IProgressDialog ProgressManager, Paket Paket, string TargetDirectory)
		{
			// Validates the target and chooses the destination folder. It then picks a reference
			// folder, wires DownloadHelper with one callback that fetches files and one that
			// reports finished packages, and runs it.
			using (IProgressIndefinite ProgressHelper = ProgressManager.UseIndefinit("Download wird durchgeführt"))
			{
				try
				{
					string zielDirectory;
					// Trailing backslashes are trimmed so Path.Combine and the messages get one
					// form of the path; "C:\Pakete\" becomes "C:\Pakete".
					TargetDirectory = TargetDirectory.TrimEnd('\\');
					if (!Directory.Exists(TargetDirectory))
					{
						throw new Exception("Das Ziel-Verzeichnis '" + TargetDirectory + "' existiert nicht.");
					}

					ProgressHelper.SetText("Verzeichnisse werden vorbereitet", true);

					string referencesDirectory = null;
					if (FenvitoPaket == Tools.FenvitoPaket.Services)
					{
						// Services are unpacked straight into the target. ManageDownload calls
						// this once per distinct ServicePath.
						zielDirectory = TargetDirectory;
					}
					else
					{
						zielDirectory = Path.Combine(TargetDirectory, FenvitoPaket.GetPaketName(Paket.Version));

						// Searches from the newest local version below the target downward and
						// takes the first folder containing index.txt as reference for
						// DownloadHelper.Run. For example, with locals 5.1 (with index), 5.2
						// (without) and a target of 5.3, it checks 5.2, skips it and uses 5.1. If
						// none qualifies, the reference stays null.
						foreach ((DirectoryInfo refdir, _) in GetLocalDirectories(TargetDirectory).Where(w => w.Item2 < Paket.Version).OrderByDescending(o => o.Item2))
						{
							if (refdir.GetFiles().Select(s => s.Name).Contains("index.txt"))
							{
								referencesDirectory = refdir.FullName;
								break;
							}
						}
					}

					ProgressHelper.SetText(null, true);

					HashSet<string> handledPakets = new();
					// The index entry is downloaded as a plain file to the path DownloadHelper
					// gives. Every other entry names a sub-package zip, which is fetched to a
					// temporary file, extracted into the destination and recorded in
					// handledPakets. Entries naming OptPaket are not fetched here.
					DownloadHelper downloadHelper = new(ProgressManager, (indexEntry, zielPfad) => {
						if (indexEntry == DownloadHelper.IndexEntry.Index)
						{
							UpdHelper.DownloadFile(Paket.UpdElement.Url + "/" + indexEntry.FileName, zielPfad);
						}
						else if (indexEntry.Paket != DownloadHelper.IndexEntry.OptPaket)
						{
							using (ProgressManager.UseIndefinit("Paket " + indexEntry.Paket + " wird heruntergeladen"))
							{
								string downloadedZip = Path.GetTempFileName();
								UpdHelper.DownloadFile($"{Paket.UpdElement.Url}/{indexEntry.Paket}.zip", downloadedZip);
								ExtractZipFile(downloadedZip, zielDirectory);
								File.Delete(downloadedZip);

								handledPakets.Add(indexEntry.Paket);
								VerweisManager.SendMessage("Paket " + indexEntry.Paket + " von '" + Paket.UpdElement.Url + "' heruntergeladen.");
							}
						}
					}, (IndexEntry) => handledPakets.Contains(IndexEntry.Paket));

					// The last argument is true only when the running application is AdminConsole
					// and this manager handles Avenue.
					downloadHelper.Run(zielDirectory, false, referencesDirectory, CurrentAnwendung.FenvitoPaket == Tools.FenvitoPaket.AdminConsole && FenvitoPaket == Tools.FenvitoPaket.Avenue);

					VerweisManager.SendMessage(FenvitoPaket.GetBezeichnungWithVersion(Paket.Version) + " erfolgreich nach '" + zielDirectory + "' kopiert und entpackt.");
					return zielDirectory;
				}
				catch (Exception exp)
				{
					// Any failure is rethrown with package, version and target in the message; the
					// original exception is kept as inner exception.
					throw new Exception("Download von " + FenvitoPaket.GetBezeichnungWithVersion(Paket.Version) + " nach '" + TargetDirectory + "' fehlgeschlagen: " + exp.Message, exp);
				}
			}
		}

		/// <summary>
		/// Extracts every file entry below TargetDirectory, creating parent folders and overwriting
		/// existing files.
		/// </summary>
		private void ExtractZipFile(string ZipFile, string TargetDirectory)
		{
			using ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(ZipFile);
			string baseDirectory = Path.GetFullPath(TargetDirectory);
			// The trailing separator makes the prefix check strict, so "C:\Ziel" does not accept
			// "C:\Ziel2\...".
			if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseDirectory += Path.DirectorySeparatorChar;
			foreach (ZipArchiveEntry entry in archive.Entries)
			{
				// Directory entries have an empty Name and are skipped; their folders are created
				// when files inside them are extracted.
				if (entry.Name == string.Empty)
					continue;
				// An entry such as "..\x" resolves outside the base and throws before it is
				// written; entries extracted earlier stay on disk.
				string targetPath = Path.GetFullPath(Path.Combine(baseDirectory, entry.FullName));
				if (!targetPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
				{
					throw new Exception("Der Eintrag '" + entry.FullName + "' liegt außerhalb des Zielverzeichnisses '" + TargetDirectory + "'.");
				}
				DownloadHelper.CreateDirectory(Directory.GetParent(targetPath).FullName);
				ZipFileExtensions.ExtractToFile(entry, targetPath, true);
			}
		}

		/// <summary>
		/// One remote package. Its Version is read from the UpdElement, and for Sprache and
		/// Formular it also lists the single files inside it.
		/// </summary>
		public class Paket
		{
			public Paket(FenvitoPaket FenvitoPaket, UpdElement UpdElement)
			{
				this.FenvitoPaket = FenvitoPaket;
				this.UpdElement = UpdElement;
				// Changes the Url of the UpdElement passed in, so later downloads point at the
				// versioned subfolder of a patch.
				if (this.FenvitoPaket.Flags.HasFlag(FenvitoPaket.PaketFlags.IstPatch))
				{
					this.UpdElement.Url += "/" + this.FenvitoPaket.GetPaketName(Version);
				}

				// Only Sprache and Formular fill Unterelemente; for all other kinds it stays null.
				if (FenvitoPaket == Tools.FenvitoPaket.Sprache)
				{
					Unterelemente = UpdHelper.BrowseDirectory(this.UpdElement.Url, SpracheFilePattern);
				}
				else if (FenvitoPaket == Tools.FenvitoPaket.Formular)
				{
					Unterelemente = UpdHelper.BrowseDirectory(this.UpdElement.Url, FormularFilePattern);
				}
			}

			public FenvitoPaket FenvitoPaket { get; set; }

			public UpdElement UpdElement { get; }

			public Version Version => UpdElement.Version;

			public List<UpdElement> Unterelemente { get; set; }

			/// <summary>
			/// Matches language files named "&lt;Sprache key&gt;_&lt;iso code&gt;.xml.bz2".
			/// </summary>
			public static string SpracheFilePattern { get; } = "^" + Tools.FenvitoPaket.Sprache.PaketKey + "_" + IsoCode.GetPattern() + ".xml.bz2$";

			/// <summary>
			/// The named groups modul, maske, submaske, variante and name are read by the form
			/// import in ManageDownload to build the form ID and its label.
			/// </summary>
			public static string FormularFilePattern { get; } = "^" + Tools.FenvitoPaket.Formular.PaketKey + "_" + Util.GetRegexGroup("modul", "\\d+")
				+ "_" + Util.GetRegexGroup("maske", "\\d+")
				+ "_" + Util.GetRegexGroup("submaske", "\\d+")
				+ "_" + Util.GetRegexGroup("variante", "\\d+")
				+ "_" + IsoCode.GetPattern()
				+ "_" + Util.GetRegexGroup("name", ".+") + ".rpt$";
		}

		#region Manage Downloads

		/// <summary>
		/// Returns true when nothing is selected or all steps succeed, and false only when the news
		/// dialog is declined. An Admin selection ends the process. Any failure throws and stops
		/// the remaining clients.
		/// </summary>
		public static bool ManageDownload(IProgressDialog ProgressDialog, List<MandantEntry> MandantEntries, Dictionary<FenvitoPaket, PaketManager> PaketManager, MandantenListe MandantenListe, FenvitoService NewFenvitoService = null)
		{
			// Keine Operation? Erfolgreich
			PaketManager = PaketManager.Where(w => w.Value.SelectedPaket != null).ToDictionary(k => k.Key, v => v.Value);
			if (PaketManager.Count == 0)
				return true;

			// Sperre der Mandanten prüfen
			if (MandantEntries.Where(w => w.AdminSperre).Any())
			{
				throw new Exception("Bei einigen Mandanten ist die Admin-Sperre aktiv:\n\n" + String.Join("\n", MandantEntries.Where(w => w.AdminSperre).Select(s => s.ToStringConnection(false))));
			}

			#region Admin

			// Admin is handled alone and ends the process, so other kinds passed in the same call
			// are never processed.
			if (PaketManager.TryGetValue(Tools.FenvitoPaket.Admin, out PaketManager dmAdmin))
			{
				using (ProgressDialog.UseIndefinit(Tools.FenvitoPaket.Admin.Bezeichnung))
				{
					string appDirectory = Path.Combine(MandantenListe.AdminEinstellungen.AppDirectory);
					DownloadHelper.CreateDirectory(appDirectory);
					var path = dmAdmin.Download(ProgressDialog, dmAdmin.SelectedPaket, appDirectory);

					// alte Versionen löschen
					foreach ((var di, Version Version) in dmAdmin.GetLocalDirectories(appDirectory).Where(w => w.Item2 < dmAdmin.SelectedPaket.Version && w.Item2 < CurrentAnwendung.Version).OrderByDescending(o => o.Item2).Skip(MandantenListe.AdminEinstellungen.AnzahlLokalerPakete))
					{
						try
						{
							di.Delete(true);
							VerweisManager.SendMessage("Altes Paket " + FenvitoPaket.Admin.GetPaketName(Version) + " von Festplatte entfernt.");
						}
						catch (Exception exp)
						{
							VerweisManager.SendMessage("Löschen des alten Pakets " + FenvitoPaket.Admin.GetPaketName(Version) + " von Festplatte fehlgeschlagen.\n\n" + exp.Message);
						}
					}

					// das heruntergeladene Paket starten - aber zuerst den Desktop-Shortcut anbieten
					if (VerweisManager.SendMessage(FenvitoPaket.Admin.GetBezeichnungWithVersion(dmAdmin.SelectedPaket.Version) + " wurde erfolgreich installiert. Die Anwendung wird nun gestartet. Möchten Sie für die installierte Version einen Desktop-Shortcut erstellen bzw. den bestehenden aktualisieren?", null, MessageType.Question, MessageOptions.YesNo, MessageHandling: MessageOutput.Messagebox) == MessageOption.Yes)
					{
						try
						{
							WindowsTools.CreateDesktopShortcut($@"{Path.Combine(path, FenvitoPaket.Admin.ExeDatei)}", Tools.FenvitoPaket.Admin.Bezeichnung);
						}
						catch (Exception exp)
						{
							VerweisManager.SendException(exp);
						}
					}

					// cmd waits four seconds before starting the new executable, so it launches
					// after this process has left through Environment.Exit.
					Process.Start("cmd.exe", "/c timeout 4 & START \"Title\" \"" + Path.Combine(path, FenvitoPaket.Admin.ExeDatei) + "\"");

					Environment.Exit(0);
					return true;
				}
			}

			#endregion Admin

			#region Datenbank

			// News-Dialog zuerst anzeigen, bevor ggf. geändert wird
			if (PaketManager.TryGetValue(Tools.FenvitoPaket.Datenbank, out PaketManager dmDatenbank) && !Logik.VerweisManager.Instanz.ShowNewsDialog(dmDatenbank.SelectedPaket.Version, true))
			{
				return false;
			}

			// Datenbanken herunterladen
			if (PaketManager.TryGetValue(Tools.FenvitoPaket.Datenbank, out dmDatenbank))
			{
				using (ProgressDialog.UseIndefinit(Tools.FenvitoPaket.Datenbank.Bezeichnung))
				{
					// Every listed database package is downloaded into DatabaseDirectory, not only
					// the selected one.
					foreach (Paket Paket in dmDatenbank.Pakete)
						dmDatenbank.Download(ProgressDialog, Paket, MandantenListe.AdminEinstellungen.DatabaseDirectory);
				}
			}

			// Neuen Datenbankstand einspielen
			using (IProgressIncrement progressIncrement = ProgressDialog.UseIncrement(MandantEntries.Count, "Mandanten", "werden aktualisiert"))
			{
				foreach (MandantEntry Mandant in MandantEntries)
				{
					progressIncrement.BeginIncrement(Mandant.Bezeichnung);

					VerweisManager.SendMessage("Aktualisierung von Mandant '" + Mandant.Bezeichnung + "'...");

					DbConnectionRaw mandantConnection;
					// A client whose database fails verification aborts the whole run.
					if (!Mandant.VerifyDatabase(out mandantConnection, false, true))
						throw new Exception("Datenbank-Verifizierung des Mandanten '" + Mandant.Bezeichnung + "' fehlgeschlagen.");

					// Swapping the main connection makes every DbConnection.Current call below act
					// on this client's database. The finally block closes it and restores the
					// previous connection even when a step throws.
					DbConnectionRaw ManipulationConnectionBackup = DbConnection.Current.ReplaceMainConnection(mandantConnection);
					try
					{
						if (PaketManager.TryGetValue(Tools.FenvitoPaket.Datenbank, out dmDatenbank))
						{
							// All of the client's services are stopped before the schema update;
							// this branch does not restart them.
							ServiceManager.StopAllServices(ProgressDialog, Mandant.FenvitoServices.Values.Select(s => new ServiceManager(Mandant, s.FenvitoServiceTyp, s)));

							using (ProgressDialog.UseIndefinit(Tools.FenvitoPaket.Datenbank.Bezeichnung))
							{
								var dbManager = new DatabaseManager(ProgressDialog, MandantenListe);
								dbManager.DbUpdate(Mandant, dmDatenbank.SelectedPaket.Version);
							}
						}

						if (PaketManager.TryGetValue(Tools.FenvitoPaket.Avenue, out PaketManager dmAvenue))
						{
							using (ProgressDialog.UseIndefinit(Tools.FenvitoPaket.Avenue.Bezeichnung))
							{
								// The client's database version must equal the Avenue package
								// version after Convert(0). When Datenbank is in the same call,
								// the update above has to have reached it.
								if (dmAvenue.SelectedPaket.Version.Convert(0) != Mandant.DatenbankVersion)
								{
									throw new Exception("DB-Version " + Mandant.DatenbankVersion.Format(false) + $" von Mandant '{Mandant.Bezeichnung}' weicht von Zielpaket " + Tools.FenvitoPaket.Avenue.GetPaketName(dmAvenue.SelectedPaket.Version) + " ab.");
								}

								if (!string.IsNullOrWhiteSpace(Mandant.AvenueUpdatePfad))
								{
									dmAvenue.Download(ProgressDialog, dmAvenue.SelectedPaket, Mandant.AvenueUpdatePfad);

									// Alte Versionen löschen
									Version minBenötigteVersion = MandantenListe.MandantEntries.Where(w => w.AvenueZielVersion?.Convert(0) == dmAvenue.SelectedPaket.Version.Convert(0)).Select(m => m.AvenueZielVersion).Min();
									foreach ((var di, Version Version) in dmAvenue.GetLocalDirectories(Mandant.AvenueUpdatePfad).Where(w => w.Item2 < minBenötigteVersion && w.Item2.Convert(0) == minBenötigteVersion.Convert(0)).OrderByDescending(o => o.Item2).Skip(MandantenListe.AdminEinstellungen.AnzahlLokalerPakete))
									{
										try
										{
											di.Delete(true);
											VerweisManager.SendMessage("Altes Paket " + FenvitoPaket.Avenue.GetPaketName(Version) + " von Festplatte entfernt.");
										}
										catch (Exception exp)
										{
											VerweisManager.SendMessage("Löschen des alten Pakets " + FenvitoPaket.Avenue.GetPaketName(Version) + " von Festplatte fehlgeschlagen.\n\n" + exp.Message);
										}
									}
								}
								else
								{
									VerweisManager.SendMessage("Dem Mandanten wurde kein Update-Verzeichnis hinterlegt.");
								}

								// AvenueZielversion setzen
								Mandant.Modified = true;
								Mandant.AvenueZielVersion = dmAvenue.SelectedPaket.Version;
								VerweisManager.SendMessage("Avenue-Ziel-Version von Mandant '" + Mandant.Bezeichnung + "' gestempelt auf " + Mandant.AvenueZielVersion.Format(true) + ".");
								// A minimal version belonging to a different Convert(0) group than
								// the new target is cleared.
								if (Mandant.AvenueMinVersion != null && Mandant.AvenueZielVersion.Convert(0) != Mandant.AvenueMinVersion.Convert(0))
								{
									Mandant.AvenueMinVersion = null;
									VerweisManager.SendMessage("Avenue-Minimal-Version von Mandant '" + Mandant.Bezeichnung + "' zurückgesetzt.");
								}
							}
						}

						// Neue Sprachen installieren
						if (PaketManager.TryGetValue(Tools.FenvitoPaket.Sprache, out PaketManager dmSprache))
						{
							var sprachImport = new Mehrsprachigkeit.SprachImport();
							// Reads the client's languages with 'ger' sorted first, because the
							// comparison is false for it. Each is uppercased and matched to a
							// known IsoCode, then to the package file with that code; languages
							// without a file drop out of the joins.
							List<UpdElement> remainingPakets = DbConnection.Current.getSingleColumn("SELECT ISO639_2B FROM mandantensprache ORDER BY ISO639_2B != 'ger'")
								.Cast<object>().Select(s => s.ToString().ToUpper()).Join(EnumWrapper.GetValues<IsoCode>(), s => s, i => i.CodeUpper, (s, i) => i)
								.Join(dmSprache.SelectedPaket.Unterelemente, s => s, u => u.IsoCode, (s, u) => u).ToList();

							using (IProgressIncrement ProgressIncrement = ProgressDialog.UseIncrement(remainingPakets.Count, Sprachtools.Translate("Sprachen"), Sprachtools.Translate("werden importiert")))
							{
								foreach (UpdElement e in remainingPakets)
								{
									ProgressIncrement.BeginIncrement(e.IsoCode.Bezeichnung);
									try
									{
										// Import
										string intermediate = Path.GetTempFileName();
										UpdHelper.DownloadFile(e.Url, intermediate);
										sprachImport.Import(ProgressDialog, intermediate, out _);
										File.Delete(intermediate);
									}
									catch (Exception exp)
									{
										// A failed language stops the remaining languages and
										// clients; the temporary file of that attempt is not
										// deleted.
										throw new Exception("Download und Import von '" + e.Url + "' fehlgeschlagen. " + exp.Message, exp);
									}

									VerweisManager.SendMessage("Sprache " + e.IsoCode.Bezeichnung + " erfolgreich in Mandant '" + Mandant.Bezeichnung + "' eingespielt.");
								}
							}

							// den Sprach-Stand setzen
							if (dmSprache.SelectedPaket.Unterelemente.Any())
							{
								// The stand is the newest Zeitstempel of all files in the package,
								// including languages this client does not use. It is also written
								// to the registry for the client group.
								Mandant.SpracheStand = dmSprache.SelectedPaket.Unterelemente.Max(m => m.Zeitstempel);
								WindowsControlLibrary.RegistryHelper.GlobalRegistryHelper.SetValue("SpracheStand", null, GlobalGroup.Mandant, Mandant.SpracheStand);
								VerweisManager.SendMessage("Sprach-Stand von Mandant '" + Mandant.Bezeichnung + "' gesetzt auf " + Mandant.SpracheStand?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".");
							}
						}

						// Neue Formulare installieren
						if (PaketManager.TryGetValue(Tools.FenvitoPaket.Formular, out PaketManager dmFormulare))
						{
							// Keeps the first element per form ID; it is only filled in this loop.
							Dictionary<int, UpdElement> allFormulare = new();
							using (IProgressIncrement ProgressIncrement = ProgressDialog.UseIncrement(dmFormulare.SelectedPaket.Unterelemente.Count, Sprachtools.Translate("Formulare"), Sprachtools.Translate("werden importiert")))
							{
								FormularModul.CRXI_R2.IKernel crystalReport = FormularModul.CRXI_R2.KernelBase.CreateKernel();
								int sprachID = Sprache.GetSprachId(IsoCode.GER);
								FenvitoDate formatDateTime = DbConnection.Current.GetDateTime(false);

								foreach (UpdElement e in dmFormulare.SelectedPaket.Unterelemente)
								{
									ProgressIncrement.BeginIncrement(e.ElementName);
									try
									{
										// The regex groups guarantee digits for int.Parse. For
										// example modul 3, maske 12, submaske 0 and variante 1 are
										// combined by EncodeID into one form ID.
										int formularID = FormularModul.Tools.EncodeID(EnumWrapper.GetByID<FormularModul.ModulNummer>(int.Parse(e.Match.Groups["modul"].Value)), (FormularModul.Formularmasken.Maske)int.Parse(e.Match.Groups["maske"].Value), (FormularModul.Formularmasken.SubMaske)int.Parse(e.Match.Groups["submaske"].Value), int.Parse(e.Match.Groups["variante"].Value));
										if (!allFormulare.ContainsKey(formularID))
											allFormulare.Add(formularID, e);
										string temporaryDownload = Path.GetTempFileName();
										UpdHelper.DownloadFile(e.Url, temporaryDownload);

										FormularModul.Formular importFormular;
										// An existing form is loaded; otherwise a new one starts
										// at Version 0.
										if (Convert.ToInt32(DbConnection.Current.getScalar("SELECT COUNT(*) FROM formulare WHERE FormularID=" + formularID)) > 0)
										{
											importFormular = new FormularModul.Formular(formularID);
										}
										else
										{
											importFormular = new FormularModul.Formular()
											{
												ID = formularID,
												Version = 0
											};
										}

										// The previous bytes and language are captured before
										// loading the file, to detect a real change afterwards.
										byte[] oldData = importFormular.Daten;
										int? oldProfilSprache = importFormular.SpracheID;

										importFormular.SetBezeichnung(e.Match.Groups["name"].Value, sprachID);
										// IsoCode.ALL stores no language (null); every other code
										// is mapped to its language ID.
										importFormular.SpracheID = (e.IsoCode != IsoCode.ALL) ? (int?)Sprache.GetSprachId(e.IsoCode) : null;

										if (crystalReport.LoadFormularFromDatei(importFormular, temporaryDownload) == null ||
											importFormular.Daten == null)
										{
											throw new Exception("Import des Formulars fehlgeschlagen");
										}

										importFormular.Dateiname = e.ElementName;

										// Version and change date move only when content or
										// language changed. Re-importing an identical file keeps
										// the Version, but the name and file name are still saved.
										if (oldData == null || !oldData.SequenceEqual(importFormular.Daten) || oldProfilSprache != importFormular.SpracheID)
										{
											importFormular.Version++;
											importFormular.Änderungsdatum = formatDateTime;
										}

										importFormular.Save();
										File.Delete(temporaryDownload);
									}
									catch (Exception exp)
									{
										throw new Exception("Download und Import von '" + e.Url + "' fehlgeschlagen. " + exp.Message, exp);
									}
								}

								VerweisManager.SendMessage($"{dmFormulare.SelectedPaket.Unterelemente.Count} Formulare mit Mandant '{Mandant.Bezeichnung}' synchronisiert.");

								if (dmFormulare.SelectedPaket.Unterelemente.Any())
								{
									Mandant.FormularStand = dmFormulare.SelectedPaket.Unterelemente.Max(m => m.Zeitstempel);
									WindowsControlLibrary.RegistryHelper.GlobalRegistryHelper.SetValue("FormularStand", null, GlobalGroup.Mandant, Mandant.FormularStand);
									VerweisManager.SendMessage("Formular-Stand von Mandant '" + Mandant.Bezeichnung + "' gesetzt auf " + Mandant.FormularStand?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".");
								}
							}
						}

						// Neuen Dienst einspielen
						if (PaketManager.TryGetValue(Tools.FenvitoPaket.Services, out PaketManager dmServices))
						{
							using (ProgressDialog.UseIndefinit(Tools.FenvitoPaket.Services.Bezeichnung))
							{
								// Only services flagged IsInstallerPc are stopped, redeployed and
								// restarted here.
								List<ServiceManager> runningServices = Mandant.FenvitoServices.Values.Where(s => s.IsInstallerPc).Select(s => new ServiceManager(Mandant, s.FenvitoServiceTyp, s)).ToList();
								ServiceManager.StopAllServices(ProgressDialog, runningServices);

								if (dmServices.SelectedPaket.Version.Convert(0) != Mandant.DatenbankVersion)
								{
									throw new Exception("DB-Version " + Mandant.DatenbankVersion.Format(false) + $" von Mandant '{Mandant.Bezeichnung}' weicht von Zielpaket " + dmServices.FenvitoPaket.GetPaketName(dmServices.SelectedPaket.Version) + " ab.");
								}

								// Grouping by ServicePath downloads each distinct folder once.
								// NewFenvitoService, if given, joins the group of its path.
								foreach (var pathGroups in runningServices.Select(s => s.FenvitoService).Concat(NewFenvitoService == null ? [] : new[] { NewFenvitoService }).GroupBy(g => g.ServicePath))
								{
									dmServices.Download(ProgressDialog, dmServices.SelectedPaket, pathGroups.Key);

									// Versionsstempeln
									foreach (FenvitoService Service in pathGroups)
									{
										Service.SetModified();
										Service.Version = dmServices.SelectedPaket.Version;
										// The new service is stamped but not saved here.
										if (Service != NewFenvitoService)
										{
											Service.Save();
										}
										VerweisManager.SendMessage($"Service '{Service.DisplayName}' von Mandant '{Mandant.Bezeichnung}' gestempelt auf " + dmServices.SelectedPaket.Version.Format(true) + ".");
									}
								}

								// Restarts only the services stopped above; NewFenvitoService is
								// not started here.
								ServiceManager.StartAllServices(ProgressDialog, runningServices);
							}
						}
					}
					finally
					{
						// Datenbank-Verbindung freigeben
						mandantConnection.Close();
						DbConnection.Current.ReplaceMainConnection(ManipulationConnectionBackup);
					}
				}
			}

			#endregion Datenbank

			return true;
		}

		/// <summary>
		/// Offers an install when the running build is not inside the configured app directory,
		/// otherwise an update when a newer build exists. An accepted offer installs the newest
		/// package through ManageDownload with no clients, which ends the process on success.
		/// Errors are reported, not thrown.
		/// </summary>
		public static void AdminCheckUpdate(IProgressDialog ProgressDialog, MandantenListe MandantenListe)
		{
			try
			{
				var pakete = new PaketManager(ProgressDialog, Tools.FenvitoPaket.Admin, PatchKanal.Stabil);
				bool AnzeigenLassen = false;

				if (pakete.Pakete.Count > 0)
				{
					// The app directory is compared with the folder two levels above the executing
					// assembly, for example "D:\App" for "D:\App\<package folder>\file.exe".
					if (!Util.IsEqualPath(MandantenListe.AdminEinstellungen.AppDirectory, Path.GetDirectoryName(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location))) && VerweisManager.SendMessage(Tools.FenvitoPaket.Admin.Bezeichnung + " wurde nur temporär heruntergeladen. Soll es jetzt im endgültigen Programmverzeichnis installiert werden?", null, MessageType.Question, MessageOptions.YesNo) == MessageOption.Yes)
					{
						AnzeigenLassen = true;
					}
					else if (CurrentAnwendung.Version < pakete.Pakete.Max(m => m.Version) && VerweisManager.SendMessage("Es liegt eine neuere Version von " + Tools.FenvitoPaket.Admin.Bezeichnung + " vor. Anwendung jetzt aktualisieren?", null, MessageType.Question, MessageOptions.YesNo) == MessageOption.Yes)
					{
						AnzeigenLassen = true;
					}

					if (AnzeigenLassen)
					{
						pakete.SelectedPaket = pakete.Pakete.OrderBy(o => o.Version).Last();

						try
						{
							// The exception is passed to SendException here only when
							// ProtokollCache is not empty. It is then rethrown and also reported
							// by the outer catch.
							ProtokollCache.BeginCache(false);

							ManageDownload(ProgressDialog, [], new Dictionary<FenvitoPaket, PaketManager>() { { pakete.FenvitoPaket, pakete } }, MandantenListe);
						}
						catch (Exception exp)
						{
							if (!ProtokollCache.IsEmpty)
							{
								VerweisManager.SendException(exp);
							}
							throw;
						}
						finally
						{
							ProtokollCache.EndCache();
						}
					}
				}
			}
			catch (Exception exp)
			{
				VerweisManager.SendException(exp, "Suche nach neuer SyneLin Version fehlgeschlagen. " + exp.Message);
			}
		}
		#endregion Manage Downloads
	}
}
