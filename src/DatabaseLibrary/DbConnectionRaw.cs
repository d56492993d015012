/*
 * Opens one unpooled connection at construction and creates every command for it. Each command
 * gets the current transaction, and while recording is on, its SQL text is added to a list. Lesen
 * copies a whole result set into a DataTable of object columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;

namespace DatabaseLibrary
{
	/// <summary>
	/// Eine geöffnete Verbindung zum Datenbank-Server.
	/// </summary>
	public class DbConnectionRaw
	{
		private List<string> commandStrings;

		internal MySqlConnection Verbindung { get; }

		internal MySqlTransaction Transaktion { get; set; }

		internal string Host { get; }

		public DbConnectionRaw(string Database, string Host, uint Port, string User, string Password)
			: this(DB_INTERFACE.MySQL, Database, Host, Port, User, Password)
		{
		}

		public DbConnectionRaw(DB_INTERFACE Interface, string Database, string Host, uint Port, string User, string Password)
		{
			if (Interface != DB_INTERFACE.MySQL)
			{
				// Only the MySQL interface is accepted; the shorter constructor always passes it.
				throw new NotSupportedException("Die Datenbank-Schnittstelle '" + Interface + "' wird nicht unterstützt.");
			}
			this.Host = Host;
			// An empty or null host connects to localhost, while the Host property keeps the value
			// as given. TINYINT columns come back as numbers, not booleans. Without pooling, Close
			// ends the server session.
			MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder
			{
				Server = string.IsNullOrEmpty(Host) ? "localhost" : Host,
				Port = Port,
				Database = Database ?? "",
				UserID = User,
				Password = Password ?? "",
				SslMode = MySqlSslMode.None,
				AllowUserVariables = true,
				TreatTinyAsBoolean = false,
				IgnoreCommandTransaction = true,
				Pooling = false
			};
			Verbindung = new MySqlConnection(csb.ConnectionString);
			Verbindung.Open();
		}

		public void Close()
		{
			Verbindung.Close();
		}

		/// <summary>
		/// Die seit EnableCmdQueue(true) ausgeführten SQL-Befehle; null, solange nicht aufgezeichnet wird.
		/// </summary>
		public List<string> GetCommandStrings()
		{
			return commandStrings;
		}

		internal void EnableCmdQueue(bool Enable)
		{
			// Switching recording on starts a fresh list and drops anything recorded before;
			// switching it off discards the list.
			commandStrings = Enable ? new List<string>() : null;
		}

		public object getScalar(string Sql, params Parameter[] Parameters)
		{
			using (MySqlCommand cmd = CreateCommand(Sql, Parameters))
			{
				return cmd.ExecuteScalar();
			}
		}

		internal MySqlCommand CreateCommand(string Sql, Parameter[] Parameters)
		{
			commandStrings?.Add(Sql);
			MySqlCommand cmd = Verbindung.CreateCommand();
			cmd.CommandText = Sql;
			cmd.Transaction = Transaktion;
			if (Parameters != null)
			{
				foreach (Parameter p in Parameters)
				{
					// Parameter names are given without the @, and a null value is sent as SQL
					// NULL.
					cmd.Parameters.AddWithValue("@" + p.Name, p.Value ?? DBNull.Value);
				}
			}
			return cmd;
		}

		/// <summary>
		/// Liest das ganze Ergebnis in den Speicher, damit die Verbindung sofort wieder frei ist.
		/// </summary>
		internal DataTable Lesen(string Sql, Parameter[] Parameters)
		{
			DataTable tabelle = new DataTable();
			using (MySqlCommand cmd = CreateCommand(Sql, Parameters))
			using (MySqlDataReader reader = cmd.ExecuteReader())
			{
				for (int i = 0; i < reader.FieldCount; i++)
				{
					// Every column is typed object, so each value keeps the type the driver
					// returned.
					tabelle.Columns.Add(reader.GetName(i), typeof(object));
				}
				object[] werte = new object[reader.FieldCount];
				while (reader.Read())
				{
					reader.GetValues(werte);
					tabelle.Rows.Add(werte);
				}
			}
			// All rows end up Unchanged, which FenvitoDataTable relies on to tell loaded rows from
			// added or edited ones.
			tabelle.AcceptChanges();
			return tabelle;
		}
	}
}
