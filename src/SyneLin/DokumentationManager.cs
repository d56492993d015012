/*
 * Lists the PDF documents of one documentation kind from an update server, or from an external
 * archive. If the server can't be reached, it rebuilds the list from files cached in a local
 * folder. It then picks the document that best matches the user's language and main version, and
 * downloads it into that cache only when needed. The constructors set the language and fill
 * Dokumente through Request or RequestExtern, which also set RequestError. GetCurrentDokument
 * ranks Dokumente, and the nested Dokument downloads its file and deletes cached files of the same
 * kind that are no longer listed.
 */
using Daten;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Tools;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Benutzerverwaltung;
using WindowsControlLibrary.Globalization;
using WindowsControlLibrary.Logik;

namespace SyneLin
{
    public class DokumentationManager
    {
        /// <summary>
        /// Starts empty, so if no request has filled it, GetCurrentDokument finds nothing and
        /// throws.
        /// </summary>
        public List<Dokument> Dokumente { get; private set; } = new List<Dokument>();
        public FenvitoDokumentation FenvitoDokumentation { get; }
        public IsoCode CurrentSprache { get; }
        /// <summary>
        /// Null after a successful fetch. After a failure it starts with two line breaks, so it can
        /// be appended as-is to the "no document" exception messages.
        /// </summary>
        public string RequestError { get; private set; }

        public DokumentationManager(IProgressDialog ProgressDialog, FenvitoDokumentation FenvitoDokumentation, bool Request = true)
        {
            this.FenvitoDokumentation= FenvitoDokumentation;

            // Matches the user's language code in upper case against every IsoCode value.
            // SingleOrDefault throws if two values share the same CodeUpper.
            CurrentSprache = EnumWrapper.GetValues<IsoCode>().Where(w => w.CodeUpper == User.Current?.Sprache.IsoCode.Code.ToUpper()).SingleOrDefault();
            if (CurrentSprache == null)
                CurrentSprache = Thread.CurrentThread.CurrentUICulture.Name == User.KulturENGUS ? IsoCode.ENG : (Thread.CurrentThread.CurrentUICulture.Name == User.KulturSPAKOL ? IsoCode.SPA : (Thread.CurrentThread.CurrentUICulture.Name == User.KulturFRFR ? IsoCode.FRE : IsoCode.GER));


            // Passing false builds the manager without any network access, so a caller can run
            // Request later.
            if (Request)
                this.Request(ProgressDialog);
        }

        /// <summary>
        /// This constructor does not set CurrentSprache, so it stays null.
        /// </summary>
        public DokumentationManager(IProgressDialog ProgressDialog, FenvitoDokumentation FenvitoDokumentation, string ExternUPD, string ElementPattern, List<System.Text.RegularExpressions.Regex> UrlErgänzen)
        {
            this.FenvitoDokumentation = FenvitoDokumentation;
            RequestExtern(ProgressDialog, ExternUPD, ElementPattern, UrlErgänzen);
        }

        public void Request(IProgressDialog ProgressDialog)
        {
            using (ProgressDialog.UseIndefinit(Sprachtools.Translate("Dokumente vom Typ '{0}' werden abgerufen", FenvitoDokumentation.Bezeichnung)))
            {
                string upd = $"https://upd.vendor.example/{FenvitoPaket.Dokumentation.PaketKey}/{FenvitoDokumentation.UpdFolder}";
                List<UpdElement> upds;
                try
                {
                    // On success, only the server listing is used and the local cache is not read.
                    upds = UpdHelper.BrowseDirectory(upd, FenvitoDokumentation.GetFilePattern());
                    RequestError = null;
                }
                catch (Exception ex)
                {
                    RequestError = "\n\n" + Sprachtools.Translate("Abruf der Dokumente vom UPD-Server fehlgeschlagen. Stellen Sie sicher, dass eine Internetverbindung vorliegt.") + " " + ex.Message;
                    VerweisManager.SendException(ex, "Dokumentationen werden lokal abgerufen, da Server-Verbindung fehlgeschlagen.");

                    upds = new List<UpdElement>();
                    // Offline fallback: takes file names in the cache folder that start with
                    // "<UniqueKey>_". A missing folder yields an empty list.
                    foreach (string file in (Directory.Exists(LocalDirectory) ? Directory.GetFiles(LocalDirectory) : new string[0]).Select(s => Path.GetFileName(s)).Where(w => w.StartsWith($"{FenvitoDokumentation.UniqueKey}_")).ToList())
                    {
                        try
                        {
                            // Cached names have the form "<name> (<timestamp>).pdf", and the 7
                            // extra characters are " (", ")" and ".pdf". For "K_a (<16
                            // chars>).pdf" (26 chars), 26 - 23 = 3 gives "K_a", so realfile is
                            // "K_a.pdf". The timestamp then starts at 7 + 2 - 4 = 5, right after
                            // "K_a (".
                            string realfile = file.Substring(0, file.Length - (Dokument.ZeitstempelFormat.Length + 7)) + ".pdf";
                            DateTime zeitstempel;
                            // A name that doesn't parse throws here. The catch below reports it
                            // and skips only that file.
                            if (!DateTime.TryParseExact(file.Substring(realfile.Length + 2 - 4, Dokument.ZeitstempelFormat.Length), Dokument.ZeitstempelFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out zeitstempel))
                                throw new Exception("Invalider Zeitstempel");
                            // Uses the server base URL even though the file is local. Dokument's
                            // constructor builds its cache name from ElementName and Zeitstempel
                            // in the same layout parsed above.
                            upds.Add(new UpdElement(upd, realfile, zeitstempel, FenvitoDokumentation.GetFilePattern()));
                        }
                        catch (Exception ex2)
                        {
                            VerweisManager.SendException(ex2, "Invalides lokales Dokument gefunden: '" + file + "'");
                        }
                    }
                }

                // Sorted by ascending version, which is also the order GetNews returns.
                Dokumente = upds.Select(s => new Dokument(this, s)).OrderBy(o => o.UpdElement.Version).ToList();
            }
        }

        public void RequestExtern(IProgressDialog ProgressDialog, string ExternUPD, string ElementPattern, List<System.Text.RegularExpressions.Regex> UrlErgänzen)
        {
            using (ProgressDialog.UseIndefinit(Sprachtools.Translate("Dokumente vom Typ '{0}' werden abgerufen", FenvitoDokumentation.Bezeichnung)))
            {
                try
                {
                    List<UpdElement> upds = UpdHelper.BrowseExternDirectory(ExternUPD, ElementPattern, UrlErgänzen);
                    RequestError = null;

                    // If browsing throws, this assignment is skipped and Dokumente keeps its
                    // earlier value.
                    Dokumente = upds.Select(s => new Dokument(this, s)).OrderBy(o => o.UpdElement.Version).ToList();
                }
                catch (Exception ex)
                {
                    RequestError = "\n\n" + Sprachtools.Translate("Abruf der Dokumente fehlgeschlagen. Stellen Sie sicher, dass eine Internetverbindung vorliegt.") + " " + ex.Message;
                    VerweisManager.SendException(ex, "Server-Verbindung fehlgeschlagen.");
                }
            }
        }

        /// <summary>
        /// The sort keys are booleans in descending order, so matches come first. For example, with
        /// CurrentSprache ENG and no main version, documents (GER, v2) and (ENG, v1) tie on the
        /// first key, and (ENG, v1) wins on language despite its older version. The newest version
        /// only breaks ties that remain.
        /// </summary>
        public Dokument GetCurrentDokument(bool ErlaubeAndereVariante = true)
        {
            IsoCode deutschSprachkürzel = IsoCode.GER;
            Version currentHauptversion = VersionHelper.Convert(CurrentAnwendung.Version, 0);
            //Prioritäten: 1. Aktuelle Hauptversion (falls vorhanden), 2. Aktuelle Sprache, 3. Deutsch (macht nur bei Dokumentation Sinn), 4. Neueste Version vorhanden
            Dokument ret = Dokumente.OrderByDescending(o => !FenvitoDokumentation.HasHauptversion || o.UpdElement.Version == currentHauptversion).ThenByDescending(o => o.UpdElement.IsoCode == CurrentSprache).ThenByDescending(o => o.UpdElement.IsoCode == deutschSprachkürzel).ThenByDescending(o => o.UpdElement.Version).FirstOrDefault();

            // The lenient mode accepts whatever ranked first, even in another language or version,
            // and throws only when the list is empty.
            if (ErlaubeAndereVariante)
            {
                if (ret == null)
                    throw new Exception(Sprachtools.Translate("Es steht kein Dokument vom Typ '{0}' zur Verfügung.", FenvitoDokumentation.Bezeichnung) + RequestError);
            }
            else
            {
                // The strict mode keeps the top document only if its language is exactly
                // CurrentSprache and, where main versions apply, its version is the current main
                // version. German is not accepted as a substitute here.
                if (ret != null && (ret.UpdElement.IsoCode != CurrentSprache || (FenvitoDokumentation.HasHauptversion && ret.UpdElement.Version != currentHauptversion)))
                    ret = null;

                if (ret == null)
                {
                    if (!FenvitoDokumentation.HasHauptversion)
                        throw new Exception(Sprachtools.Translate("Für aktuelle Sprache steht kein Dokument vom Typ '{0}' zur Verfügung.", FenvitoDokumentation.Bezeichnung) + RequestError);
                    else
                        throw new Exception(Sprachtools.Translate("Für aktuelle Sprache und Version steht kein Dokument vom Typ '{0}' zur Verfügung.", FenvitoDokumentation.Bezeichnung) + RequestError);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds a new manager on every call, so the server is queried each time. A missing
        /// document or a failed open is reported through SendException instead of being thrown.
        /// </summary>
        public static void OpenCurrent(IProgressDialog ProgressDialog, FenvitoDokumentation FenvitoDokumentation, bool ErlaubeAndereVariante = true)
        {
            try
            {
                DokumentationManager manager = new DokumentationManager(ProgressDialog, FenvitoDokumentation);
                manager.GetCurrentDokument(ErlaubeAndereVariante).Open(ProgressDialog);
            }
            catch (Exception ex)
            {
                VerweisManager.SendException(ex);
            }
        }

        /// <summary>
        /// Runs on a background thread, so it doesn't keep the process alive. It reports no
        /// progress and only fills the cache, so a later Open can skip the download.
        /// </summary>
        public static void DownloadCurrentAsync(FenvitoDokumentation FenvitoDokumentation, bool ErlaubeAndereVariante = true)
        {
            new Thread(delegate ()
            {
                try
                {
                    DokumentationManager manager = new DokumentationManager(ProgressDialogNone.Instanz, FenvitoDokumentation);
                    manager.GetCurrentDokument(ErlaubeAndereVariante).DownloadWennNötig(ProgressDialogNone.Instanz);
                }
                catch (Exception ex)
                {
                    VerweisManager.SendException(ex, $"Asynchroner Download des Dokuments vom Typ {FenvitoDokumentation.UniqueKey} fehlgeschlagen.");
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Keeps one document per version. Within a group it prefers CurrentSprache, then German,
        /// and otherwise takes the group's first entry. The groups come out in ascending version
        /// order.
        /// </summary>
        public static List<Dokument> GetNews(IProgressDialog ProgressDialog, out string RequestError)
        {
            using (ProgressDialog.UseIndefinit(Sprachtools.Translate("Dokument '{0}' abrufen", CurrentAnwendung.ZetaStandloneModus ? FenvitoDokumentation.NewsZeta.Bezeichnung : FenvitoDokumentation.News.Bezeichnung)))
            {
                IsoCode deutschSprachkürzel = IsoCode.GER;
                DokumentationManager manager = new DokumentationManager(ProgressDialog, CurrentAnwendung.ZetaStandloneModus ? FenvitoDokumentation.NewsZeta : FenvitoDokumentation.News);
                RequestError = manager.RequestError;
                // GroupBy keeps the order in which entries first appear, and the final OrderBy
                // sorts again by version.
                return manager.Dokumente.GroupBy(g => g.UpdElement.Version).Select(s => s.OrderByDescending(o => o.UpdElement.IsoCode == manager.CurrentSprache).ThenByDescending(o => o.UpdElement.IsoCode == deutschSprachkürzel).First()).OrderBy(o => o.UpdElement.Version).ToList();
            }
        }

        /// <summary>
        /// Reads the external archive with "_ecodms_" as the element pattern and the two
        /// expressions below. The progress text uses the News label.
        /// </summary>
        public static List<Dokument> GetecoDMSHandbücher(IProgressDialog ProgressDialog, out string RequestError)
        {
            using (ProgressDialog.UseIndefinit(Sprachtools.Translate("Dokument '{0}' abrufen", CurrentAnwendung.ZetaStandloneModus ? FenvitoDokumentation.NewsZeta.Bezeichnung : FenvitoDokumentation.News.Bezeichnung)))
            {
                List<System.Text.RegularExpressions.Regex> urlErgänzen = new List<System.Text.RegularExpressions.Regex>()
                {
                    new System.Text.RegularExpressions.Regex("\"(\\d{4}(?:-\\d{2})?).*\""), // version
                    new System.Text.RegularExpressions.Regex("\"handbuecher-DE.\""), // deutsch
                };

                DokumentationManager manager = new DokumentationManager(ProgressDialog, FenvitoDokumentation.ecoDMS, "https://downloadarchive.ecodms.de/ecoDMS/", "_ecodms_", urlErgänzen);
                RequestError = manager.RequestError;
                // Returns the list as filled by RequestExtern. It is empty if the fetch failed, in
                // which case RequestError holds the message.
                return manager.Dokumente;
            }
        }

        /// <summary>
        /// All documentation kinds share this one folder and are told apart only by the
        /// "&lt;UniqueKey&gt;_" file name prefix.
        /// </summary>
        public static string LocalDirectory { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FenvitoPaket.Fenvito.UniqueKey, FenvitoPaket.Dokumentation.UniqueKey);

        public class Dokument
        {
            readonly DokumentationManager parent;

            /// <summary>
            /// The 16 characters of this format determine the offsets used to parse cached file
            /// names in Request.
            /// </summary>
            public const string ZeitstempelFormat = "yyyy-MM-dd_HH-mm";

            public Dokument(DokumentationManager Parent, UpdElement UpdElement)
            {
                parent = Parent;
                this.UpdElement = UpdElement;
                // Inserts " (<timestamp>)" before ".pdf", giving "K_a.pdf" → "K_a
                // (<timestamp>).pdf". Replace acts on every ".pdf" in the name.
                FileNameMitZeitstempel = this.UpdElement.ElementName.Replace(".pdf", " (" + this.UpdElement.Zeitstempel.ToString(ZeitstempelFormat, CultureInfo.InvariantCulture) + ").pdf");
            }

            public FenvitoDokumentation FenvitoDokumentation => parent.FenvitoDokumentation;
            public UpdElement UpdElement { get; } 
            public string FileNameMitZeitstempel { get; }

            public void Open(IProgressDialog ProgressDialog)
            {
                // Starting a process with a file path opens the PDF in whatever application is
                // associated with it.
                Process.Start(DownloadWennNötig(ProgressDialog));
            }

            public string DownloadWennNötig(IProgressDialog ProgressDialog)
            {
                // Whether the file is cached depends only on its name. A new server timestamp
                // gives a new name, so an updated document is downloaded again.
                string localFile = Path.Combine(LocalDirectory, FileNameMitZeitstempel);
                if (!File.Exists(localFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                    // Downloads first, so pruning happens only after the new file is in place.
                    Download(ProgressDialog, localFile);

                    //Files löschen, die veraltet sind.
                    foreach (string file in Directory.GetFiles(Path.GetDirectoryName(localFile)))
                    {
                        string filename = Path.GetFileName(file);
                        if (filename.StartsWith($"{FenvitoDokumentation.UniqueKey}_"))
                        {
                            // Deletes files of this kind whose names are not in the current
                            // Dokumente list. If the list came from the offline fallback, its
                            // names match the existing files, so nothing of this kind is deleted.
                            if (!parent.Dokumente.Select(s => s.FileNameMitZeitstempel).Contains(filename))
                            {
                                try
                                {
                                    // A failed delete is reported and the loop moves on to the
                                    // remaining files.
                                    System.IO.File.Delete(file);
                                }
                                catch (Exception ex)
                                {
                                    Daten.VerweisManager.SendException(ex, $"Löschen von Datei '{file}' fehlgeschlagen");
                                }
                            }
                        }
                    }
                }

                return localFile;
            }

            public void Download(IProgressDialog ProgressDialog, string TargetFile)
            {
                using (ProgressDialog.UseIndefinit(Sprachtools.Translate("Dokument '{0}' herunterladen", FenvitoDokumentation.Bezeichnung)))
                {
                    // Shows an indefinite progress message while the file is written to
                    // TargetFile.
                    UpdHelper.DownloadFile(UpdElement.Url, TargetFile);
                }
            }
        }
    }
}
