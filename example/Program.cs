using System;
using DatabaseLibrary;
using Tools;
using UpdateLibrary;
using WindowsControlLibrary.Base;

namespace Beispiel
{
	/// <summary>
	/// Liest das Schema einer Datenbank, gibt die Create-Skripte aus, speichert das Schema als
	/// Archiv und gibt aus, was LoadStream daraus wieder liest.
	/// Aufruf: Beispiel.exe Datenbank [Server] [Benutzer] [Passwort]
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Aufruf: Beispiel.exe Datenbank [Server] [Benutzer] [Passwort]");
				return 2;
			}
			DbConnection dbc = new DbConnection(new DbConnectionRaw(args[0], args.Length > 1 ? args[1] : "localhost", 3306,
				args.Length > 2 ? args[2] : "root", args.Length > 3 ? args[3] : ""));

			DatabaseDef schema = new DatabaseDef();
			schema.Build(ProgressDialogNone.Instanz, dbc, "SHOW FULL TABLES");
			Console.WriteLine("-- Schema von " + args[0]);
			Ausgeben(schema);

			Version version = VersionHelper.Parse("4.0.00", false);
			schema.SaveStream(version, args[0]);
			DatabaseDef geladen = new DatabaseDef();
			int ergebnis = geladen.LoadStream(version, args[0]);
			Console.WriteLine("-- Archiv (LoadStream: " + ergebnis + ")");
			Ausgeben(geladen);
			return ergebnis;
		}

		private static void Ausgeben(DatabaseDef Schema)
		{
			foreach (TableDef td in Schema.tblDef ?? new TableDef[0])
				Console.WriteLine(td.Create_Script());
			foreach (ViewDef vd in Schema.viewDef ?? new ViewDef[0])
				Console.WriteLine(vd.Create_Script());
		}
	}
}
