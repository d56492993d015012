/*
 * Wraps one open raw connection behind the methods the application calls. The query helpers go
 * through Ausfuehren, which turns a failure into a logged error and a fallback value unless
 * EnableExceptions was called just before. The raw connection creates each command and attaches
 * any running transaction to it. For reads it loads the full result into a DataTable.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Daten;
using MySqlConnector;

namespace DatabaseLibrary
{
	/// <summary>
	/// Die Datenbankverbindung der Anwendung. Fehler eines Befehls werfen nur nach
	/// EnableExceptions() (gilt für den nächsten Befehl); sonst werden sie protokolliert und der
	/// Befehl liefert null bzw. -1. InsertValues, NextAvailableID und die Transaktionen werfen immer.
	/// </summary>
	public class DbConnection
	{
		private DbConnectionRaw raw;
		private bool exceptions;

		/// <summary>
		/// Die Hauptverbindung der Anwendung (beim Dienst die des angemeldeten Benutzers).
		/// </summary>
		public static DbConnection Current { get; set; }

		public DbConnection(DbConnectionRaw Raw)
		{
			raw = Raw;
		}

		public DbConnectionRaw Datenbankverbindung => raw;

		public string Database => raw.Verbindung.Database;

		public string Server => raw.Host;

		public DB_TYPE DbType => DB_TYPE.MySQL;

		public int ServerVers
		{
			get
			{
				// Example: "5.5.5-10.4.12" becomes "10.4.12" and yields 10*10000 + 4*100 + 12 =
				// 100412; "8.0.31" yields 80031.
				Match m = Regex.Match(raw.Verbindung.ServerVersion.Replace("5.5.5-", ""), @"(\d+)\.(\d+)\.(\d+)");
				return int.Parse(m.Groups[1].Value) * 10000 + int.Parse(m.Groups[2].Value) * 100 + int.Parse(m.Groups[3].Value);
			}
		}

		public ConnectionState State => raw.Verbindung.State;

		public void EnableExceptions()
		{
			exceptions = true;
		}

		public void EnableCmdQueue(bool Enable)
		{
			raw.EnableCmdQueue(Enable);
		}

		/// <summary>
		/// Tauscht die Verbindung aus und gibt die bisherige zurück.
		/// </summary>
		public DbConnectionRaw ReplaceMainConnection(DbConnectionRaw Connection)
		{
			// The old connection is neither closed nor changed; the caller owns it, and its
			// transaction and command recording stay with it.
			DbConnectionRaw alt = raw;
			raw = Connection;
			return alt;
		}

		private T Ausfuehren<T>(string Sql, Func<T> Aktion, T Fehlerwert)
		{
			// The flag is read and cleared before the action runs, so it applies to exactly one
			// wrapped call, whether that call succeeds or fails.
			bool werfen = exceptions;
			exceptions = false;
			try
			{
				return Aktion();
			}
			catch (Exception ex) when (!werfen)
			{
				// Reached only when the flag was not set; with the flag set the filter is false
				// and the exception leaves unchanged. The SQL text is logged together with the
				// exception.
				VerweisManager.SendException(ex, Sql, null, null, null, null, false, MessageOutput.LOG);
				return Fehlerwert;
			}
		}

		private T Ausfuehren<T>(string Sql, Parameter[] Parameters, Func<MySqlCommand, T> Aktion, T Fehlerwert)
		{
			return Ausfuehren(Sql, () =>
			{
				using (MySqlCommand cmd = raw.CreateCommand(Sql, Parameters))
				{
					return Aktion(cmd);
				}
			}, Fehlerwert);
		}

		private T Lesen<T>(string Sql, Parameter[] Parameters, Func<DataTable, T> Aktion, T Fehlerwert)
		{
			return Ausfuehren(Sql, () => Aktion(raw.Lesen(Sql, Parameters)), Fehlerwert);
		}

		public int nonquery(string Sql)
		{
			return Ausfuehren(Sql, null, cmd => cmd.ExecuteNonQuery(), -1);
		}

		/// <summary>
		/// Erste Spalte der ersten Zeile als Text; null ohne Zeile oder bei NULL.
		/// </summary>
		public string gettext(string Sql)
		{
			return Ausfuehren(Sql, null, cmd =>
			{
				object wert = cmd.ExecuteScalar();
				return wert == null || wert is DBNull ? null : Convert.ToString(wert, CultureInfo.InvariantCulture);
			}, null);
		}

		public object getScalar(string Sql, params Parameter[] Parameters)
		{
			return Ausfuehren(Sql, Parameters, cmd => cmd.ExecuteScalar(), null);
		}

		public IList getSingleColumn(string Sql)
		{
			// Gives one entry per row, taken from the first column; an empty result gives an empty
			// list and a failure gives null.
			return Lesen(Sql, null, t => (IList)t.Rows.Cast<DataRow>().Select(r => r[0]).ToList(), null);
		}

		public IList getSingleRow_Raw(string Sql)
		{
			return Lesen(Sql, null, t => t.Rows.Count == 0 ? null : t.Rows[0].ItemArray, null);
		}

		public DataReaderEx getResultReader(string Sql, Parameter[] Parameters)
		{
			// The whole result is already in memory, so the returned reader no longer needs the
			// connection.
			return Lesen(Sql, Parameters, t => new DataReaderEx(t), null);
		}

		public DataReaderEx getResultReaderEx(string Sql)
		{
			return getResultReader(Sql, null);
		}

		/// <summary>
		/// Tabelle and Befehl call the raw connection directly, so their errors always throw, and a
		/// pending EnableExceptions flag stays set for the next wrapped call.
		/// </summary>
		internal DataTable Tabelle(string Sql, params Parameter[] Parameters)
		{
			return raw.Lesen(Sql, Parameters);
		}

		internal MySqlCommand Befehl(string Sql, Parameter[] Parameters)
		{
			return raw.CreateCommand(Sql, Parameters);
		}

		/// <summary>
		/// Die aktuelle Zeit des Servers (UTC, wenn Utc gesetzt ist).
		/// </summary>
		public FenvitoDate GetDateTime(bool Utc)
		{
			using (MySqlCommand cmd = raw.CreateCommand(Utc ? "SELECT UTC_TIMESTAMP()" : "SELECT NOW()", null))
			{
				return new FenvitoDate(Convert.ToDateTime(cmd.ExecuteScalar()));
			}
		}

		public void InsertValues(string Table, Parameter[] Values)
		{
			InsertValues_ID(Table, Values);
		}

		/// <summary>
		/// Fügt eine Zeile ein und liefert den vergebenen AUTO_INCREMENT-Wert.
		/// </summary>
		public int InsertValues_ID(string Table, Parameter[] Values)
		{
			string spalten = string.Join(",", Values.Select(p => "`" + p.Name + "`"));
			// A DBDefaultValue writes the SQL keyword DEFAULT and gets no parameter, e.g. Name="x"
			// and Stamp=DBDefaultValue give VALUES (@Name,DEFAULT) with only @Name bound.
			string werte = string.Join(",", Values.Select(p => p.Value is DBDefaultValue ? "DEFAULT" : "@" + p.Name));
			using (MySqlCommand cmd = raw.CreateCommand("INSERT INTO `" + Table + "` (" + spalten + ") VALUES (" + werte + ")",
				Values.Where(p => !(p.Value is DBDefaultValue)).ToArray()))
			{
				cmd.ExecuteNonQuery();
				return (int)cmd.LastInsertedId;
			}
		}

		public int NextAvailableID(string Table, string Field)
		{
			// COALESCE makes an empty table start at 1; otherwise the result is the current
			// maximum plus 1, e.g. 41 gives 42.
			using (MySqlCommand cmd = raw.CreateCommand("SELECT COALESCE(MAX(`" + Field + "`), 0) + 1 FROM `" + Table + "`", null))
			{
				return Convert.ToInt32(cmd.ExecuteScalar());
			}
		}

		public void BeginTransaction_OBSOLETE()
		{
			// Stored on the raw connection, so CreateCommand attaches it to every command created
			// until Commit or Rollback.
			raw.Transaktion = raw.Verbindung.BeginTransaction();
		}

		public void Commit_OBSOLETE()
		{
			raw.Transaktion.Commit();
			raw.Transaktion = null;
		}

		public void Rollback_OBSOLETE()
		{
			// Without an open transaction, Rollback does nothing.
			if (raw.Transaktion != null)
			{
				raw.Transaktion.Rollback();
				raw.Transaktion = null;
			}
		}
	}
}
