/*
 * Brings a target directory up to the state described by a downloaded tab-separated index, and
 * offers update checks for the Avenue package. DownloadHelper.Run sets the paths and picks a
 * template directory whose index.txt can be parsed. It then downloads the new index as
 * indexTarget.txt and moves the current files into _Backup. Each file is refilled from a template
 * file whose hash and size match, or else through the download delegate, and the new index is
 * finally renamed to index.txt. If a step after the index download fails, files are moved back
 * from _Backup and the error names the last recorded task. Static checks compare a client's
 * stamped target version with the running version and the patch channel, and a shared timer
 * repeats them as popups.
 */
using Daten;
using DatabaseLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Tools;
using WindowsControlLibrary;
using WindowsControlLibrary.Base;
using WindowsControlLibrary.Globalization;
using WindowsControlLibrary.Misc;

namespace SyneLin
{
    public class DownloadHelper
    {
        /// <summary>
        /// One tab-separated index line: package, hash, size in bytes and the file name relative to
        /// the target directory.
        /// </summary>
        public class IndexEntry
        {
            /// <summary>
            /// Stands for the index file itself. Passing it to the download delegate fetches the
            /// new index, which InitIndex writes to indexTarget.txt rather than index.txt.
            /// </summary>
            public static IndexEntry Index { get; } = new IndexEntry(null, null, 0, "index.txt");

            public string Paket { get; }

            public string Hash { get; }

            /// <summary>
            /// Compared with the length of the template file to decide whether it can be reused; 0
            /// for OPT entries and for Index.
            /// </summary>
            public int Size { get; }

            public string FileName { get; }

            public IndexEntry(string Paket, string Hash, int Size, string FileName)
            {
                this.Paket = Paket;
                this.Hash = Hash;
                this.Size = Size;
                this.FileName = FileName;
            }

            /// <summary>
            /// Each line needs at least four columns in the order package, hash, size, file name. A
            /// short or empty line throws IndexOutOfRangeException, and a non-numeric size throws
            /// FormatException. Size is parsed only when the package is not OPT, so a line "OPT, h,
            /// (empty), cfg\x.ini" yields Size 0 even though its third column is empty.
            /// </summary>
            public static List<IndexEntry> ParseIndex(string FilePath)
            {
                return File.ReadAllLines(FilePath, Encoding.UTF8).Select(s => s.Split('\t')).Select(s => new IndexEntry(s[0], s[1], s[0] == OptPaket ? 0 : Convert.ToInt32(s[2]), s[3])).ToList();
            }

            /// <summary>
            /// Marks optional entries: their size column is not parsed, and Download handles them
            /// without the hash check.
            /// </summary>
            public static string OptPaket { get; } = "OPT";
        }

        /// <summary>
        /// Shared by all instances. InitVersionPopupTimer disposes the previous timer before
        /// creating a new one, so only one schedule is active.
        /// </summary>
        private static System.Threading.Timer popupTimer;

        private IProgressDialog progressManager;

        /// <summary>
        /// Called with an entry and the full destination path, and expected to write that file. It
        /// is used for the index itself, for OPT entries and for every entry that has no matching
        /// template file.
        /// </summary>
        private Action<IndexEntry, string> fileDownloader;

        /// <summary>
        /// Optional. When it returns true for a non-OPT entry, Download neither reuses nor
        /// downloads that file; a null delegate counts as false.
        /// </summary>
        private Func<IndexEntry, bool> fileHandled;

        /// <summary>
        /// Updated before each risky step, so the exception built in Run names where the update
        /// stopped.
        /// </summary>
        private string currentTask;

        private string zielDirectory;

        /// <summary>
        /// Kept out of the backup and renamed to index.txt only after every entry was processed, so
        /// a new index.txt appears only after a full pass.
        /// </summary>
        private string zielIndexFile;

        /// <summary>
        /// Set only when LoginDirectoryAsNew is true. Files under Login are never moved to the
        /// backup; changed ones are written to Login\_new instead.
        /// </summary>
        private string loginDirectory;

        private string loginDirectoryNew;

        /// <summary>
        /// Source of unchanged files, or null when no parsable index.txt was found. InitBackup
        /// points it at _Backup when it was the target itself.
        /// </summary>
        private string vorlageDirectory;

        private string backupDirectory;

        /// <summary>
        /// Like _Backup, this folder is left alone by backup, download and restore.
        /// </summary>
        private string uninstallDirectory;

        private List<IndexEntry> targetIndex;

        /// <summary>
        /// Keyed by FileName. A duplicate file name makes ToDictionary throw, which InitVorlage
        /// treats as a broken index.
        /// </summary>
        private Dictionary<string, IndexEntry> vorlageIndex;

        public DownloadHelper(IProgressDialog ProgressManager, Action<IndexEntry, string> FileDownloader,
            Func<IndexEntry, bool> FileHandled = null)
        {
            progressManager = ProgressManager;
            fileDownloader = FileDownloader;
            fileHandled = FileHandled;
        }

        /// <summary>
        /// InitIndex runs outside the try block, so a failed index download throws before any file
        /// has been moved and no restore is needed. Once InitBackup starts, any failure triggers
        /// RestoreBackup, and the rethrown exception keeps the original as its inner exception.
        /// </summary>
        public void Run(string ZielDirectory, bool LoginDirectoryAsNew = false, string AlternativDirectory = null,
            bool OmitWennExistent = false)
        {
            InitZiel(ZielDirectory, LoginDirectoryAsNew);
            InitVorlage(AlternativDirectory);

            // vorlageDirectory equals the target only when the target already holds an index.txt
            // that parsed. With OmitWennExistent, such a target is left untouched and no index is
            // downloaded.
            if (OmitWennExistent && vorlageDirectory == zielDirectory)
            {
                VerweisManager.SendMessage("Ziel-Verzeichnis bereits valid. Aktualisierung wird übersprungen.");
                return;
            }

            this.InitIndex();

            try
            {
                this.InitBackup();
                this.Download();
                this.CleanBackup();
            }
            catch (Exception ex)
            {
                try
                {
                    // If restoring fails as well, the message reports both errors; otherwise it
                    // states that the previous version was restored.
                    this.RestoreBackup();
                }
                catch (Exception ex2)
                {
                    throw new Exception("Während der Aktualisierung ist ein Fehler aufgetreten bei: " + currentTask + "\r\n" + ex.Message + "\r\n\r\nDie Wiederherstellung der vorherigen Version ist fehlgeschlagen:\r\n" + ex2.Message, ex);
                }
                throw new Exception("Während der Aktualisierung ist ein Fehler aufgetreten bei: " + currentTask + "\r\n" + ex.Message + "\r\n\r\nDie vorherige Version wurde wiederhergestellt.", ex);
            }
        }

        private void InitZiel(string ZielDirectory, bool LoginDirectoryAsNew = false)
        {
            using (this.progressManager.UseIndefinit("Ziel initialisieren"))
            {
                // Trailing backslashes are removed so the path matches in the equality checks and
                // in the text replacements of backup and restore; for example, C:\App\ becomes
                // C:\App.
                this.zielDirectory = ZielDirectory.TrimEnd('\\');
                CreateDirectory(this.zielDirectory);
                this.zielIndexFile = Path.Combine(this.zielDirectory, "indexTarget.txt");
                this.loginDirectory = (LoginDirectoryAsNew ? Path.Combine(this.zielDirectory, "Login") : null);
                this.loginDirectoryNew = (LoginDirectoryAsNew ? Path.Combine(this.zielDirectory, "Login", "_new") : null);
                this.backupDirectory = Path.Combine(this.zielDirectory, "_Backup");
                this.uninstallDirectory = Path.Combine(this.zielDirectory, "_Uninstall");
            }
        }

        private void InitVorlage(string AlternativDirectory = null)
        {
            using (this.progressManager.UseIndefinit("Vorlage initialisieren"))
            {
                try
                {
                    // The target's own index.txt wins over AlternativDirectory. Without a readable
                    // index in either place the template stays unset, and every non-OPT file that
                    // is not handled is downloaded.
                    if (File.Exists(Path.Combine(this.zielDirectory, "index.txt")))
                    {
                        this.vorlageDirectory = this.zielDirectory;
                        this.vorlageIndex = DownloadHelper.IndexEntry.ParseIndex(Path.Combine(this.zielDirectory, "index.txt")).ToDictionary(k => k.FileName, v => v);
                    }
                    else if (AlternativDirectory != null && File.Exists(Path.Combine(AlternativDirectory, "index.txt")))
                    {
                        this.vorlageDirectory = AlternativDirectory;
                        this.vorlageIndex = DownloadHelper.IndexEntry.ParseIndex(Path.Combine(AlternativDirectory, "index.txt")).ToDictionary(k => k.FileName, v => v);
                    }
                    else
                    {
                        this.vorlageDirectory = null;
                        this.vorlageIndex = null;
                    }
                }
                catch
                {
                    // Any parse failure, including a duplicate file name, is reported but does not
                    // stop the update.
                    this.vorlageDirectory = null;
                    this.vorlageIndex = null;
                    VerweisManager.SendMessage("Vorlage-Index defekt.");
                }
                if (ProtokollCache.IsActive || CurrentAnwendung.FenvitoPaket == FenvitoPaket.AdminConsole)
                    VerweisManager.SendMessage("Vorlage-Verzeichnis: " + (vorlageDirectory ?? "(keines)"));
            }
        }

        private void InitIndex()
        {
            using (this.progressManager.UseIndefinit("Index initialisieren"))
            {
                // A leftover indexTarget.txt from an interrupted run is removed, so the delegate
                // writes a fresh file.
                if (File.Exists(this.zielIndexFile))
                {
                    File.Delete(this.zielIndexFile);
                }
                try
                {
                  this.fileDownloader(DownloadHelper.IndexEntry.Index, this.zielIndexFile);
                  // Download processes entries in file order. Errors here are rethrown with the
                  // message only, without an inner exception.
                  this.targetIndex = DownloadHelper.IndexEntry.ParseIndex(this.zielIndexFile);
                }
                catch (Exception ex)
                {
                    throw new Exception("Fehler beim Download der Index-Datei. " + ex.Message);
                }
            }
        }

        private void InitBackup()
        {
            this.currentTask = "Backup initialisieren";
            using (this.progressManager.UseIndefinit(this.currentTask))
            {
                CreateDirectory(this.backupDirectory);
                // The list is taken up front because files are moved while iterating.
                foreach (string file in Directory.EnumerateFiles(this.zielDirectory, "*.*", SearchOption.AllDirectories).ToList<string>())
                {
                    this.currentTask = "Backup von '" + file + "'";
                    // Skips the new index and everything under _Backup, _Uninstall and, when set,
                    // Login. All other files, including the old index.txt, are moved to _Backup.
                    if (!this.zielIndexFile.IsEqualPath(file) && !this.backupDirectory.IsParentDirectory(Path.GetDirectoryName(file))
                        && !this.uninstallDirectory.IsParentDirectory(Path.GetDirectoryName(file)) &&
                        (this.loginDirectory == null || !this.loginDirectory.IsParentDirectory(Path.GetDirectoryName(file))))
                    {
                        // Maps the path into the backup by text replacement; for example,
                        // C:\App\bin\a.dll becomes C:\App\_Backup\bin\a.dll.
                        string backupFile = file.Replace(this.zielDirectory, this.backupDirectory);
                        CreateDirectory(Path.GetDirectoryName(backupFile));
                        // File.Move fails when the destination exists, so a copy left from an
                        // earlier run is deleted first.
                        if (File.Exists(backupFile))
                        {
                            File.Delete(backupFile);
                        }
                        File.Move(file, backupFile);
                    }
                }
                // Only top-level folders are checked. Each one not excluded is deleted
                // recursively; after the moves above, such folders hold only empty subfolders.
                foreach (string directory in Directory.GetDirectories(this.zielDirectory))
                {
                    this.currentTask = "Backup-Ordner '" + directory + "' löschen";
                    if (!this.backupDirectory.IsParentDirectory(directory) && !this.uninstallDirectory.IsParentDirectory(directory) && (this.loginDirectory == null || !this.loginDirectory.IsParentDirectory(directory)))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                // Cleared so that Login\_new holds only files written by this run.
                if (this.loginDirectoryNew != null && Directory.Exists(this.loginDirectoryNew))
                {
                    this.currentTask = "Login-New-Ordner '" + this.loginDirectoryNew + "' löschen";
                    Directory.Delete(this.loginDirectoryNew, true);
                }
                // The template files were just moved to _Backup, so reuse must read them from
                // there.
                if (this.vorlageDirectory == this.zielDirectory)
                {
                    this.vorlageDirectory = this.backupDirectory;
                }
            }
        }

        private void Download()
        {
            this.currentTask = "Download";
            // One progress step per index entry, including entries that are skipped.
            using (IProgressIncrement progressBar = this.progressManager.UseIncrement(this.targetIndex.Count, "Dateien", "kopieren"))
            {
                foreach (IndexEntry indexEntry in this.targetIndex)
                {
                    progressBar.BeginIncrement(indexEntry.FileName);
                    this.currentTask = "Download von '" + indexEntry.FileName + "'";
                    // Throws for file names that resolve outside the target; Run then restores the
                    // backup.
                    string path = DownloadHelper.CombineInside(this.zielDirectory, indexEntry.FileName);
                    string vorlageFile = (this.vorlageDirectory == null) ? null : Path.Combine(this.vorlageDirectory, indexEntry.FileName);
                    // Entries that would land in _Backup or _Uninstall are skipped.
                    if (!this.backupDirectory.IsParentDirectory(Path.GetDirectoryName(path)) && !this.uninstallDirectory.IsParentDirectory(Path.GetDirectoryName(path)))
                    {
                        // For a Login file, the live copy serves as the template and the result
                        // goes to the matching path below Login\_new, so files in Login itself are
                        // not replaced.
                        if (this.loginDirectory != null && this.loginDirectory.IsParentDirectory(Path.GetDirectoryName(path)))
                        {
                            if (this.vorlageDirectory != null)
                            {
                                vorlageFile = path;
                            }
                            path = DownloadHelper.CombineInside(this.zielDirectory, indexEntry.FileName.ErsetzeErstes("Login\\", "Login\\_new\\"));
                        }
                        DownloadHelper.CreateDirectory(Path.GetDirectoryName(path));
                        FileInfo fileInfo = (vorlageFile == null) ? null : new FileInfo(vorlageFile);
                        bool vorlageExists = fileInfo != null && fileInfo.Exists;
                        // Entries of the OPT package carry no size and are always offered to the
                        // downloader first; the old file is used only if the downloader did not
                        // create the target. A file under Login is copied, so it stays in the live
                        // folder.
                        if (indexEntry.Paket == DownloadHelper.IndexEntry.OptPaket)
                        {
                            fileDownloader(indexEntry, path);
                            if (!File.Exists(path) && vorlageExists)
                            {
                                if (this.vorlageDirectory == this.backupDirectory && (this.loginDirectory == null || !this.loginDirectory.IsParentDirectory(Path.GetDirectoryName(vorlageFile))))
                                {
                                    fileInfo.MoveTo(path);
                                }
                                else
                                {
                                    fileInfo.CopyTo(path);
                                }
                            }
                        }
                        else if (!this.fileHandled?.Invoke(indexEntry) ?? true)
                        {
                            // Reached when no FileHandled delegate is set or it returned false.
                            IndexEntry vorlageEntry;
                            // A file is reused only if it exists, is listed in the template index
                            // with the same hash, and its length equals the new size; otherwise it
                            // is downloaded. For example, a.dll with an equal hash but length 1000
                            // against Size 1024 is downloaded again.
                            if (vorlageExists && this.vorlageIndex.TryGetValue(indexEntry.FileName, out vorlageEntry) &&
                                indexEntry.Hash == vorlageEntry.Hash && fileInfo.Length == indexEntry.Size)
                            {
                                // An unchanged Login file stays where it is, and nothing is
                                // written to Login\_new for it.
                                if (this.loginDirectory == null || !this.loginDirectory.IsParentDirectory(Path.GetDirectoryName(vorlageFile)))
                                {
                                    // Files from _Backup are moved, since the backup need not keep
                                    // them. Files from AlternativDirectory are copied, so that
                                    // directory stays intact.
                                    if (this.vorlageDirectory == this.backupDirectory)
                                    {
                                        fileInfo.MoveTo(path);
                                    }
                                    else
                                    {
                                        fileInfo.CopyTo(path);
                                    }
                                }
                            }
                            else
                            {
                                this.fileDownloader(indexEntry, path);
                            }
                        }
                    }
                }
            }
            this.currentTask = "Umbenennung von '" + this.zielIndexFile + "'";
            // Runs only after every entry succeeded. The name is free because InitBackup moved any
            // old index.txt to _Backup.
            File.Move(this.zielIndexFile, Path.Combine(this.zielDirectory, "index.txt"));

        }

        /// <summary>
        /// Removes backup subfolders deepest first: a path sorts after its parent, and the order is
        /// descending. Directory.Delete without recursion removes only empty folders. Folders still
        /// holding files that were not reused raise an error that is ignored, so those files and
        /// the _Backup root remain.
        /// </summary>
        private void CleanBackup()
        {
            foreach (string directory in Directory.EnumerateDirectories(this.backupDirectory, "*.*", SearchOption.AllDirectories).OrderByDescending(o => o).ToList())
            {
                try
                {
                    Directory.Delete(directory);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves every backed-up file back to its old place, replacing any file the failed run
        /// wrote there, then removes Login\_new. Files written to paths that have no backup stay in
        /// the target.
        /// </summary>
        private void RestoreBackup()
        {
            using (this.progressManager.UseIndefinit("Backup wiederherstellen"))
            {
                // Files reused during Download were already moved out of _Backup and are found in
                // the target instead.
                foreach (string backupFile in Directory.EnumerateFiles(this.backupDirectory, "*.*", SearchOption.AllDirectories).ToList())
                {
                    string file = backupFile.Replace(this.backupDirectory, this.zielDirectory);
                    if (!this.backupDirectory.IsParentDirectory(Path.GetDirectoryName(file))
                        && !this.uninstallDirectory.IsParentDirectory(Path.GetDirectoryName(file))
                        && (this.loginDirectory == null || !this.loginDirectory.IsParentDirectory(Path.GetDirectoryName(file))))
                    {
                        DownloadHelper.CreateDirectory(Path.GetDirectoryName(file));
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                        File.Move(backupFile, file);
                    }
                }
                if (this.loginDirectoryNew != null && Directory.Exists(this.loginDirectoryNew))
                {
                    Directory.Delete(this.loginDirectoryNew, true);
                }
            }
        }

        /// <summary>
        /// Returns false only when the channel can be read and the stamped target version is
        /// neither listed there nor newer than the channel's target. Every other outcome returns
        /// true with an informational message, including an unstamped client and an unreachable
        /// server.
        /// </summary>
        public static bool CheckAvenueKanal(IProgressDialog ProgressDialog, MandantEntry MandantEntry, out string Message)
        {
            if (MandantEntry.AvenueZielVersion == null || MandantEntry.AvenueZielVersion.Revision == 0)
            {
                Message = "Der Mandant wurde nicht gestempelt. Bitte informieren Sie Ihren Systemadministrator.";
                return true;
            }
            try
            {
                PaketManager paketeMandant = new PaketManager(ProgressDialog, FenvitoPaket.Avenue, MandantEntry.PatchKanal);
                // The target is the highest channel version that equals the stamped version under
                // Convert(0). If none matches, the highest version in the whole channel is used.
                Version targetVersion = paketeMandant.Pakete.Where(w => MandantEntry.AvenueZielVersion.Convert(0) == w.Version.Convert(0)).Select(m => m.Version).Max() ?? paketeMandant.Pakete.Select(m => m.Version).Max();
                // For example, if the stamped version is listed and the channel target is higher,
                // the result is true with a note about the newer patch. If the stamped version is
                // not listed and is lower than the target, the result is false with the
                // important-patch message.
                if (paketeMandant.Pakete.Select(s => s.Version).Contains(MandantEntry.AvenueZielVersion) || MandantEntry.AvenueZielVersion > targetVersion)
                {
                    Message = (MandantEntry.AvenueZielVersion < targetVersion
                        ? "Im Patch-Kanal liegt ein neuer Patch " + VersionHelper.Format(targetVersion) + " bereit."
                        : "Im Patch-Kanal liegt derzeit kein neuer Patch bereit.");
                    return true;
                }
                Message = "Im Patch-Kanal liegt ein wichtiger neuer Patch bereit. Bitte informieren Sie Ihren Systemadministrator über die Notwendigkeit der Installation des Patches " + VersionHelper.Format(targetVersion) + ".";
                return false;

            }
            catch
            {
                Message = "Der Patch-Kanal des Update-Servers ist nicht erreichbar. Möglicherweise besteht keine Internetverbindung.";
                return true;
            }
        }

        /// <summary>
        /// Returns true only when the running version equals the stamped target. Required is set
        /// only when the running version is below AvenueMinVersion, or, when no minimum is stored,
        /// below the stamped version under Convert(0).
        /// </summary>
        public static bool CheckAvenueVersion(MandantEntry MandantEntry, Version CurrentAvenueVersion, out string Caption, out string Message, out bool Required)
        {
            Required = false;
            if (MandantEntry.AvenueZielVersion == null || MandantEntry.AvenueZielVersion.Revision == 0)
            {
                Caption = "Mandant nicht gestempelt";
                Message = "Der Mandant wurde nicht gestempelt. Bitte informieren Sie Ihren Systemadministrator.";
                return false;
            }
            if (CurrentAvenueVersion == MandantEntry.AvenueZielVersion)
            {
                Caption = "Version aktuell";
                Message = "Ihre Version ist aktuell.";
                return true;
            }
            if (CurrentAvenueVersion < (MandantEntry.AvenueMinVersion ?? MandantEntry.AvenueZielVersion.Convert(0)))
            {
                Required = true;
                Caption = "Neuere Version benötigt";
                Message = string.Format("Es wird eine neuere Version von {0} benötigt.", ((EnumWrapper)FenvitoPaket.Avenue).Bezeichnung);
            }
            else if (CurrentAvenueVersion > MandantEntry.AvenueZielVersion)
            {
                Caption = "Ältere Version empfohlen";
                Message = string.Format(
                    "Es wird eine ältere Version von {0} empfohlen. Um Probleme zu vermeiden, sollten Sie Ihre Version zurücksetzen.",
                    ((EnumWrapper)FenvitoPaket.Avenue).Bezeichnung);
            }
            else
            {
                Caption = "Neue Version verfügbar";
                Message = string.Format("Es ist eine neue Version von {0} verfügbar. Um Probleme zu vermeiden, sollten Sie Ihre Version aktualisieren.", ((EnumWrapper)FenvitoPaket.Avenue).Bezeichnung);
            }
            return false;
        }

        /// <summary>
        /// Replaces any earlier schedule. The callback first runs after IntervallMinuten minutes
        /// and then repeats at that interval; 15 gives 900000 ms for both due time and period.
        /// </summary>
        public static void InitVersionPopupTimer(int IntervallMinuten)
        {
            if (popupTimer != null)
            {
                popupTimer.Dispose();
                popupTimer = null;
            }

            popupTimer = new Timer(delegate (object state)
            {
                // Runs on a pooled thread that may be reused, so the name is set only when the
                // thread has none yet.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "Timer DownloadHelper";
                Trace.WriteLine("AvenueVersionHelper Timer ausgelöst");

                MandantEntry Mandant;

                try
                {
                    Mandant = new MandantEntry(DbConnection.Current, false);
                }
                catch
                {
                    // If the client data cannot be loaded, this tick is skipped without a message.
                    return;
                }

                try
                {
                    // The version and channel checks are independent, so either can show its own
                    // warning popup in the same tick.
                    if (!CheckAvenueVersion(Mandant, CurrentAnwendung.Version, out string Caption, out string Text, out bool required))
                    {
                        if (required)
                        {
                            Text = Text + " " + "Starten Sie die Anwendung neu.".Translate();
                        }
                        VerweisManager.SendMessage(Text, Caption, type: MessageType.Warning, output: MessageOutput.Popup);
                    }
                    if (!CheckAvenueKanal(ProgressDialogNone.Instanz, Mandant, out string Message))
                    {
                        VerweisManager.SendMessage(Message, type: MessageType.Warning, output: MessageOutput.Popup);
                    }
                }
                catch (Exception ex)
                {
                    // Any error from the checks is reported, and the timer keeps running.
                    VerweisManager.SendException(ex, eigeneAnwendung: "Timer AvenueVersionHelper");
                }
            },
            null, IntervallMinuten * 60 * 1000, IntervallMinuten * 60 * 1000);
        }

        /// <summary>
        /// Guards against index file names that leave the base folder. For example, base C:\App
        /// with ..\Other\a.dll resolves to C:\Other\a.dll, which lacks the prefix C:\App\ and
        /// throws. The appended separator also stops C:\AppX\a.dll from passing. The comparison
        /// ignores case, and the combined path is returned unresolved.
        /// </summary>
        private static string CombineInside(string BaseDirectory, string RelativePath)
        {
            string combined = Path.Combine(BaseDirectory, RelativePath);
            string basePath = Path.GetFullPath(BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(combined);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalider Dateiname im Index: " + RelativePath);
            }
            return combined;
        }

        /// <summary>
        /// Creates the folder and any missing parents when either existence check reports it
        /// missing; an existing folder is left as it is.
        /// </summary>
        public static void CreateDirectory(string Path)
        {
            DirectoryInfo directory = new DirectoryInfo(Path);
            if (!directory.Exists || !Directory.Exists(Path))
            {
                directory.Create();
            }
        }
    }

    /// <summary>
    /// Built from an element name that the regex Pattern must match. The optional named groups lng
    /// and version fill IsoCode and Version.
    /// </summary>
    public class UpdElement
    {
        public UpdElement(string ParentUrl, string ElementName, DateTime Zeitstempel, string Pattern)
        {
            this.ElementName = ElementName;
            // Stored after RoundMinute, so later comparisons see the rounded value.
            this.Zeitstempel = Zeitstempel.RoundMinute();

            Match = Regex.Match(ElementName, Pattern);
            if (!Match.Success) throw new Exception("Invalider Elementname");
            // Checks whether the pattern defines a group named lng. Exactly one enum value must
            // then have a CodeUpper equal to the captured text, otherwise Single throws.
            if (Match.Groups.Cast<Group>().Any(a => a.Name == "lng"))
            {
                IsoCode = EnumWrapper.GetValues<IsoCode>().Where(w => w.CodeUpper == Match.Groups["lng"].Value).Single();
            }
            if (Match.Groups.Cast<Group>().Any(a => a.Name == "version"))
            {
                Version = VersionHelper.Parse(Match.Groups["version"].Value, true);
            }

            // ParentUrl /pkg and name a.zip give /pkg/a.zip; a ParentUrl ending in a slash yields
            // a double slash.
            Url = ParentUrl + "/" + ElementName;
        }

        public string ElementName { get; set; }

        public DateTime Zeitstempel { get; }

        public IsoCode IsoCode { get; }

        public Version Version { get; }

        public string Url { get; internal set; }

        public Match Match { get; set; }
    }
}
