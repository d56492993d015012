/*
 * Shared test helpers. Mandantendatenbank builds throwaway MySQL databases on localhost from the
 * schema script. Protokoll captures Trace output. Dialog answers modal WinForms dialogs from a
 * timer. Prozess runs executables from the test folder under mono. Mandantendatenbank.Ordner is
 * the common root for the schema file and for the programs Prozess starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DatabaseLibrary;
using UpdateLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Eine neue Mandanten-Datenbank aus dem Schema, angelegt mit Generator2.Start_Create.
	/// </summary>
	internal sealed class Mandantendatenbank : IDisposable
	{
		/// <summary>
		/// This is the base directory of the running test assembly. The schema folder and every
		/// executable started by Prozess are resolved from here.
		/// </summary>
		internal static string Ordner => AppDomain.CurrentDomain.BaseDirectory;

		internal static string Schema => Path.Combine(Ordner, "Schema", "Mandant.sql");

		public string Name { get; }

		public DbConnection Db { get; }

		/// <summary>
		/// Any leftover database of the same name is dropped first, so an aborted earlier run
		/// cannot make creation fail. The database is then created from the schema with $DATABASE1$
		/// bound to Name, and any non-zero result from Start_Create fails the test. Db is opened on
		/// the new database only after creation succeeded.
		/// </summary>
		public Mandantendatenbank(string Name)
		{
			this.Name = Name;
			Sql(Verbinden(), "DROP DATABASE IF EXISTS `" + Name + "`");
			Assert.Equal(0, new Generator2(Verbinden()).Start_Create(Variablen(Name), new string[0], new[] { Schema }));
			Db = Verbinden(Name);
		}

		/// <summary>
		/// An empty Name gives a server-level connection with no database selected, which the DROP
		/// and create steps need.
		/// </summary>
		public static DbConnection Verbinden(string Name = "")
		{
			return new DbConnection(new DbConnectionRaw(Name, "localhost", 3306, "root", ""));
		}

		/// <summary>
		/// This is the substitution table for the schema script: the placeholder $DATABASE1$ is
		/// replaced by the database name.
		/// </summary>
		public static SortedList<string, string> Variablen(string Datenbank)
		{
			return new SortedList<string, string> { { "$DATABASE1$", Datenbank } };
		}

		/// <summary>
		/// The statements run in array order on the given connection, and exceptions are enabled on
		/// it before each one, so a failing statement surfaces as an exception in the test.
		/// </summary>
		public static void Sql(DbConnection Db, params string[] Befehle)
		{
			foreach (string befehl in Befehle)
			{
				Db.EnableExceptions();
				Db.nonquery(befehl);
			}
		}

		public void Sql(params string[] Befehle)
		{
			Sql(Db, Befehle);
		}

		/// <summary>
		/// The query result is returned as text, with exceptions enabled so that a bad query fails
		/// the test instead of returning a default.
		/// </summary>
		public string Wert(string Abfrage)
		{
			Db.EnableExceptions();
			return Db.gettext(Abfrage);
		}

		/// <summary>
		/// Each value of the first result column is converted with Convert.ToString, so numbers
		/// come back as strings. The list keeps the row order produced by the query.
		/// </summary>
		public List<string> Spalte(string Abfrage)
		{
			Db.EnableExceptions();
			return Db.getSingleColumn(Abfrage).Cast<object>().Select(Convert.ToString).ToList();
		}

		/// <summary>
		/// The test's own connection is closed first. The database is then dropped over a separate
		/// server-level connection.
		/// </summary>
		public void Dispose()
		{
			Db.Datenbankverbindung.Close();
			Sql(Verbinden(), "DROP DATABASE IF EXISTS `" + Name + "`");
		}
	}

	/// <summary>
	/// Sammelt, was Trace.WriteLine schreibt, solange das Objekt lebt.
	/// </summary>
	internal sealed class Protokoll : TraceListener
	{
		/// <summary>
		/// All reads and writes lock this builder, because trace output may arrive from other
		/// threads.
		/// </summary>
		private readonly StringBuilder text = new StringBuilder();

		/// <summary>
		/// The listener registers itself globally when constructed, so capturing starts at once and
		/// lasts until Dispose removes it again.
		/// </summary>
		public Protokoll()
		{
			Trace.Listeners.Add(this);
		}

		public string Text
		{
			get { lock (text) return text.ToString(); }
		}

		public override void Write(string Message)
		{
			lock (text) text.Append(Message);
		}

		public override void WriteLine(string Message)
		{
			lock (text) text.AppendLine(Message);
		}

		protected override void Dispose(bool Disposing)
		{
			Trace.Listeners.Remove(this);
			base.Dispose(Disposing);
		}
	}

	/// <summary>
	/// Beantwortet die modalen Dialoge eines Aufrufs der Reihe nach (über einen WinForms-Timer);
	/// weitere Dialoge werden abgebrochen und lassen den Test scheitern.
	/// </summary>
	internal static class Dialog
	{
		/// <summary>
		/// While Aufruf runs, a 100 ms timer polls Application.OpenForms; it ticks because the
		/// modal dialog inside Aufruf pumps messages. The topmost visible form that has not been
		/// answered yet gets the next entry of Antworten. Forms beyond that are closed with Cancel,
		/// but each one still counts. Afterwards the count must equal Antworten.Length, so a
		/// missing or an extra dialog fails the test. Example: two answers and three dialogs give n
		/// = 3, and the assert fails.
		/// </summary>
		public static T Mit<T>(Func<T> Aufruf, params Action<Form>[] Antworten)
		{
			int n = 0;
			Form offen = null;
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += (s, e) =>
				{
					Form f = Application.OpenForms.Count > 0 ? Application.OpenForms[Application.OpenForms.Count - 1] : null;
					// offen stops a form that is still open from being answered again on later
					// ticks. VisibleChanged clears offen, so the same form object shown again
					// counts as a new dialog.
					if (f == null || f == offen || !f.Visible)
						return;
					offen = f;
					f.VisibleChanged += (s2, e2) => offen = null;
					(n < Antworten.Length ? Antworten[n] : Knopf(DialogResult.Cancel))(f);
					n++;
				};
				timer.Start();
				T ergebnis = Aufruf();
				Assert.Equal(Antworten.Length, n);
				return ergebnis;
			}
		}

		/// <summary>
		/// This overload wraps a void call into a function returning 0 so that the generic version
		/// can be used.
		/// </summary>
		public static void Mit(Action Aufruf, params Action<Form>[] Antworten)
		{
			Mit(() => { Aufruf(); return 0; }, Antworten);
		}

		/// <summary>
		/// DialogResult is set before Close, so the modal ShowDialog call returns exactly this
		/// result.
		/// </summary>
		public static Action<Form> Knopf(DialogResult Ergebnis)
		{
			return f => { f.DialogResult = Ergebnis; f.Close(); };
		}

		/// <summary>
		/// The first editable drop-down ComboBox anywhere in the form is treated as the file name
		/// field. Its proposed text is passed to Angeboten before being overwritten, then the
		/// form's AcceptButton is clicked. If no such combo box exists, First throws.
		/// </summary>
		public static Action<Form> Datei(string Name, Action<string> Angeboten = null)
		{
			return f =>
			{
				ComboBox name = Steuerelemente(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
				Angeboten?.Invoke(name.Text);
				name.Text = Name;
				((IButtonControl)f.AcceptButton).PerformClick();
			};
		}

		/// <summary>
		/// All nested controls are enumerated depth-first, each parent before its children.
		/// </summary>
		private static IEnumerable<Control> Steuerelemente(Control c)
		{
			return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Steuerelemente(k)));
		}
	}

	/// <summary>
	/// Startet ein Programm des Testordners mit mono und liefert Exit-Code und Ausgabe.
	/// </summary>
	internal static class Prozess
	{
		/// <summary>
		/// Exe is run under mono from the base directory, and the working directory defaults to
		/// that folder as well. Stderr is read asynchronously while this thread reads stdout to the
		/// end, so neither pipe can fill up and stall the child. The result is the exit code plus
		/// stdout followed by the collected stderr lines.
		/// </summary>
		public static (int Code, string Ausgabe) Starten(string Exe, string Argumente, string Arbeitsordner = null)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Mandantendatenbank.Ordner, Exe) + "\" " + Argumente)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Arbeitsordner ?? Mandantendatenbank.Ordner
			};
			// MONO_IOMAP=all lets mono resolve paths case-insensitively and accept backslashes in
			// the child process.
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process p = Process.Start(psi))
			{
				string fehler = null;
				p.ErrorDataReceived += (s, e) => fehler += e.Data + "\n";
				p.BeginErrorReadLine();
				string ausgabe = p.StandardOutput.ReadToEnd();
				// Called after ReadToEnd, the parameterless WaitForExit also waits until the
				// asynchronous stderr reading has finished, so fehler is complete when it is
				// returned.
				p.WaitForExit();
				return (p.ExitCode, ausgabe + fehler);
			}
		}

		/// <summary>
		/// Führt Typ.Methode(string[]) der Tests in einem eigenen Prozess aus (Kind.exe).
		/// </summary>
		public static (int Code, string Ausgabe) Kind(Type Typ, string Methode, params string[] Argumente)
		{
			// The child gets the type's full name, the method name and each argument wrapped in
			// double quotes, so arguments containing spaces stay whole.
			return Starten("Kind.exe", Typ.FullName + " " + Methode + " " + string.Join(" ", Argumente.Select(a => "\"" + a + "\"")));
		}
	}
}
