using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DatabaseLibrary;
using SyneLin;
using Tools;
using WindowsControlLibrary.Base;
using Xunit;

namespace Tests
{
	public class VersionTests : IDisposable
	{
		private readonly Mandantendatenbank db = new Mandantendatenbank("test_version");
		private readonly MandantEntry mandant;

		public VersionTests()
		{
			db.Sql("INSERT INTO mandant (aBezeichnung, aFenvitoVersion, aAvenueZielVersion) VALUES ('Test', '2.1.00', '2.1.00.06')");
			Updateserver.Einrichten();
			foreach (string version in new[] { "2.1.00.05", "2.1.00.07", "2.2.00.01" })
				Updateserver.Datei("updates.vendor.example/Patch/Stabil/Patch " + version + "/Avenue " + version + "/index.txt");
			// Created after the insert and the server setup, so the entry sees the stamped target
			// version.
			mandant = new MandantEntry(db.Db, false);
		}

		public void Dispose()
		{
			db.Dispose();
		}

		/// <summary>
		/// Joins the return value, the need flag and the caption into one string, so each case is
		/// one assertion.
		/// </summary>
		private string Version(string Aktuell)
		{
			bool aktuell = DownloadHelper.CheckAvenueVersion(mandant, VersionHelper.Parse(Aktuell, true), out string caption, out string text, out bool noetig);
			return aktuell + " " + noetig + " " + caption;
		}

		/// <summary>
		/// Sets the tenant's target before asking the channel, so the channel's patch is compared
		/// with that target.
		/// </summary>
		private string Kanal(string Ziel)
		{
			mandant.AvenueZielVersion = VersionHelper.Parse(Ziel, true);
			return DownloadHelper.CheckAvenueKanal(ProgressDialogNone.Instanz, mandant, out string meldung) + " " + meldung;
		}

		[Fact]
		public void CheckAvenueVersion_VergleichtMitGestempelterVersion()
		{
			Assert.Equal(new Version(2, 1, 0, 6), mandant.AvenueZielVersion);
			Assert.Equal("True False Version aktuell", Version("2.1.00.06"));
			Assert.Equal("False True Neuere Version benötigt", Version("2.0.00.09"));
			Assert.Equal("False False Ältere Version empfohlen", Version("2.1.00.07"));
			Assert.Equal("False False Neue Version verfügbar", Version("2.1.00.02"));
			mandant.AvenueMinVersion = new Version(2, 1, 0, 4);
			Assert.Equal("False True Neuere Version benötigt", Version("2.1.00.02"));
			// A target whose last part is 0 counts as not stamped.
			mandant.AvenueZielVersion = new Version(2, 1, 0, 0);
			Assert.Equal("False False Mandant nicht gestempelt", Version("2.1.00.02"));
		}

		[Fact]
		public void CheckAvenueKanal_VergleichtMitDemPatchKanal()
		{
			Assert.Equal("False Im Patch-Kanal liegt ein wichtiger neuer Patch bereit. Bitte informieren Sie Ihren Systemadministrator über die Notwendigkeit der Installation des Patches 2.1.00.07.", Kanal("2.1.00.06"));
			Assert.Equal("True Im Patch-Kanal liegt ein neuer Patch 2.1.00.07 bereit.", Kanal("2.1.00.05"));
			Assert.Equal("True Im Patch-Kanal liegt derzeit kein neuer Patch bereit.", Kanal("2.1.00.07"));
			// With the address moved to a port where the test expects nothing to listen, the
			// channel is unreachable, and the check still returns true.
			Updateserver.Einrichten("http://127.0.0.1:1");
			Assert.StartsWith("True Der Patch-Kanal des Update-Servers ist nicht erreichbar.", Kanal("2.1.00.05"));
		}

		[Fact]
		public void InitVersionPopupTimer_ZeigtWarnungenAlsPopup()
		{
			(int code, string ausgabe) = Prozess.Kind(typeof(VersionTests), nameof(PopupsZeigen), db.Name);
			// Exit code 0 means every assertion in the child passed; the child's output becomes
			// the failure message.
			Assert.True(code == 0, ausgabe);
		}

		/// <summary>
		/// Im Kindprozess: Monos WinForms zeigt nach den Popups eines anderen Threads keine weiteren
		/// Dialoge des Prozesses mehr.
		/// </summary>
		public static int PopupsZeigen(string[] Argumente)
		{
			// The child has its own process state, so it sets the current connection itself from
			// the database name passed as argument.
			DbConnection.Current = Mandantendatenbank.Verbinden(Argumente[0]);
			// Computes the caption and text expected for the running version before the timer
			// shows them.
			DownloadHelper.CheckAvenueVersion(new MandantEntry(DbConnection.Current, false), CurrentAnwendung.Version, out string caption, out string text, out bool noetig);
			using (Protokoll protokoll = new Protokoll())
			{
				// Delay 0, so the popups come at once; two are expected, one of them without a
				// title.
				DownloadHelper.InitVersionPopupTimer(0);
				Form erstes = EinzigesPopup(null);
				Form zweites = EinzigesPopup(erstes);
				// The order of the two popups is not fixed, so the titles are sorted before
				// comparing.
				Assert.Equal(new[] { "", caption }, new[] { erstes.Text, zweites.Text }.OrderBy(t => t));
				Assert.Contains("Popup: Im Patch-Kanal liegt ein wichtiger neuer Patch bereit.", protokoll.Text);
				Assert.Contains(caption + ": " + text, protokoll.Text);
			}
			return 0;
		}

		private static Form EinzigesPopup(Form Voriges)
		{
			Stopwatch uhr = Stopwatch.StartNew();
			// Polls every 100 ms, for up to 20 seconds, until a form other than the previous one
			// is open.
			while ((Application.OpenForms.Count == 0 || Application.OpenForms[0] == Voriges) && uhr.Elapsed.TotalSeconds < 20)
				Thread.Sleep(100);
			// The extra second lets a second form appear, so that Single would fail if two were
			// open together.
			Thread.Sleep(1000);
			Form popup = Assert.Single(Application.OpenForms.Cast<Form>());
			Assert.NotSame(Voriges, popup);
			// Close goes through Invoke because the popup belongs to the thread that created it.
			popup.Invoke(new Action(popup.Close));
			return popup;
		}
	}
}
