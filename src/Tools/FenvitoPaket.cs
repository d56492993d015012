/*
 * Defines the fixed sets of program packages and patch channels as EnumWrapper instances. Each
 * package carries the key that names its folders, whether its versions have a revision part, and
 * the executable it starts, if any. GetPaketName and GetPaketPattern turn these into a folder name
 * for one version, or into a regular expression that matches any version.
 */
using System;
using System.Text.RegularExpressions;

namespace Tools
{
	/// <summary>
	/// Die Programmpakete des Update-Servers. Ein Paket liegt dort und lokal im Ordner
	/// "&lt;PaketKey&gt; &lt;Version&gt;"; Pakete mit Revision tragen vierstellige Versionen.
	/// </summary>
	public class FenvitoPaket : EnumWrapper
	{
		/// <summary>
		/// Flags values can be combined; Avenue and Services are the only packages marked IstPatch.
		/// </summary>
		[Flags]
		public enum PaketFlags { Keine = 0, IstPatch = 1 }

		public static readonly FenvitoPaket Fenvito = new FenvitoPaket(1, "FENVITO", "FENVITO", "FENVITO", PaketFlags.Keine, false, null);
		public static readonly FenvitoPaket Datenbank = new FenvitoPaket(2, "FENVITO Datenbank", "Datenbank", "Datenbank", PaketFlags.Keine, false, null);
		public static readonly FenvitoPaket Avenue = new FenvitoPaket(3, "FENVITO Avenue", "Avenue", "Avenue", PaketFlags.IstPatch, true, "Avenue.exe");
		public static readonly FenvitoPaket Services = new FenvitoPaket(4, "FENVITO Services", "Services", "Services", PaketFlags.IstPatch, true, "FenvitoServices.exe");
		public static readonly FenvitoPaket Admin = new FenvitoPaket(5, "SyneLin", "SyneLin", "SyneLin", PaketFlags.Keine, true, "SyneLin.exe");
		public static readonly FenvitoPaket Sprache = new FenvitoPaket(6, "FENVITO Sprachen", "Sprache", "Sprache", PaketFlags.Keine, false, null);
		public static readonly FenvitoPaket Formular = new FenvitoPaket(7, "FENVITO Formulare", "Formular", "Formular", PaketFlags.Keine, false, null);
		public static readonly FenvitoPaket Patch = new FenvitoPaket(8, "FENVITO Patch", "Patch", "Patch", PaketFlags.Keine, true, null);
		public static readonly FenvitoPaket AdminConsole = new FenvitoPaket(9, "SyneLin Konsole", "SyneLinConsole", "SyneLinConsole", PaketFlags.Keine, true, "SyneLinConsole.exe");
		public static readonly FenvitoPaket Dokumentation = new FenvitoPaket(10, "FENVITO Dokumentation", "Dokumentation", "Dokumentation", PaketFlags.Keine, false, null);

		private FenvitoPaket(int ID, string Bezeichnung, string UniqueKey, string PaketKey, PaketFlags Flags, bool HasRevision, string ExeDatei)
			: base(ID, Bezeichnung, UniqueKey)
		{
			this.PaketKey = PaketKey;
			this.Flags = Flags;
			this.HasRevision = HasRevision;
			this.ExeDatei = ExeDatei;
		}

		public string PaketKey { get; }

		public PaketFlags Flags { get; }

		public bool HasRevision { get; }

		public string ExeDatei { get; }

		public string GetPaketName(Version Version)
		{
			// The folder name is the key, a space and the formatted version, with the revision
			// part only where HasRevision is set.
			return PaketKey + " " + Version.Format(HasRevision);
		}

		public string GetBezeichnungWithVersion(Version Version)
		{
			return Bezeichnung + " " + Version.Format(HasRevision);
		}

		/// <summary>
		/// Muster der Paket-Ordner auf dem Update-Server, mit der Gruppe "version".
		/// </summary>
		public string GetPaketPattern()
		{
			return "^" + Regex.Escape(PaketKey) + " " + Util.GetRegexGroup("version", HasRevision ? @"\d+\.\d+\.\d+\.\d+" : @"\d+\.\d+\.\d+") + "$";
		}
	}

	/// <summary>
	/// Channel for patch updates; its ID is what MandantEntry reads from the ePatchKanal column of
	/// mandant.
	/// </summary>
	public class PatchKanal : EnumWrapper
	{
		public static readonly PatchKanal Stabil = new PatchKanal(1, "Stabil", "Stabil");
		public static readonly PatchKanal Prärelease = new PatchKanal(2, "Prärelease", "Praerelease");
		public static readonly PatchKanal Test = new PatchKanal(3, "Test", "Test");

		private PatchKanal(int ID, string Bezeichnung, string UpdFolder)
			: base(ID, Bezeichnung)
		{
			// UpdFolder differs from the display name only where the name has an umlaut:
			// Prärelease maps to Praerelease.
			this.UpdFolder = UpdFolder;
		}

		/// <summary>
		/// Unterordner des Kanals unter Patch auf dem Update-Server.
		/// </summary>
		public string UpdFolder { get; }
	}
}
