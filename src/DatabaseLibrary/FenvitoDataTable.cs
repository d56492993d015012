/*
 * Loads a query result into memory and lets callers move a cursor over it, read and write cells,
 * add rows and write changes back. Only the columns the query returned are saved. Update inserts
 * Added rows with their non-NULL values. It updates Modified rows by comparing original and
 * current values and finds them through the primary-key columns given at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySqlConnector;

namespace DatabaseLibrary
{
	/// <summary>
	/// Ergebnis einer Abfrage mit Datensatzzeiger. Zusatzspalten (ColumnDescriptor) stehen nur im
	/// Speicher; "-Status-" beginnt mit RecStats.REC_OKEY bzw. REC_NEW. Update schreibt neue Zeilen und
	/// Zeilen, deren Datenbankspalten sich geändert haben, in die Tabelle TableName.
	/// </summary>
	public class FenvitoDataTable
	{
		private const string StatusSpalte = "-Status-";

		private readonly DbConnection dbc;
		private readonly string tabellenName;
		private readonly string[] schluessel;
		private readonly DataTable tabelle;
		private readonly List<DataColumn> datenbankSpalten;
		private int cursor;

		public FenvitoDataTable(DbConnection Dbc, string Sql)
			: this(Dbc, null, Sql, null)
		{
		}

		public FenvitoDataTable(DbConnection Dbc, string TableName, string Sql, ColumnDescriptor[] ExtraColumns, params string[] PrimaryKey)
		{
			dbc = Dbc;
			tabellenName = TableName;
			schluessel = PrimaryKey ?? new string[0];
			tabelle = Dbc.Tabelle(Sql);
			// Captured before the extra columns are added, so in-memory columns never reach INSERT
			// or UPDATE.
			datenbankSpalten = tabelle.Columns.Cast<DataColumn>().ToList();
			foreach (ColumnDescriptor cd in ExtraColumns ?? new ColumnDescriptor[0])
			{
				tabelle.Columns.Add(cd.Name, typeof(object));
			}
			if (tabelle.Columns.Contains(StatusSpalte))
			{
				foreach (DataRow row in tabelle.Rows)
				{
					row[StatusSpalte] = (int)RecStats.REC_OKEY;
				}
			}
			// Makes the status assignments part of the original state, so loaded rows stay
			// Unchanged and Update skips them.
			tabelle.AcceptChanges();
			AutoInc = true;
		}

		/// <summary>
		/// Bei neuen Zeilen ohne Schlüsselwert vergibt die Datenbank den Schlüssel, der nach Update
		/// in der Zeile steht.
		/// </summary>
		public bool AutoInc { get; set; }

		public int RowCount => tabelle.Rows.Count;

		public int Cursor => cursor;

		/// <summary>
		/// Next does not check bounds, so EOF is the test to make before reading CurrentDataRow.
		/// </summary>
		public bool EOF => cursor >= tabelle.Rows.Count;

		public DataRow CurrentDataRow => tabelle.Rows[cursor];

		public object this[int Ordinal]
		{
			get { return CurrentDataRow[Ordinal]; }
			// A null is stored as DBNull.Value, which GetString, GetNullsafeInt and the insert
			// filter treat as empty.
			set { CurrentDataRow[Ordinal] = value ?? DBNull.Value; }
		}

		public object this[string Column]
		{
			get { return this[GetOrdinal(Column)]; }
			set { this[GetOrdinal(Column)] = value; }
		}

		public void First()
		{
			cursor = 0;
		}

		public void Next()
		{
			cursor++;
		}

		public void MoveTo(int Cursor)
		{
			cursor = Cursor;
		}

		public int GetOrdinal(string Column)
		{
			int ordinal = tabelle.Columns.IndexOf(Column);
			if (ordinal < 0)
			{
				throw new ArgumentException("Die Spalte '" + Column + "' ist nicht vorhanden.");
			}
			return ordinal;
		}

		public string GetString(string Column)
		{
			object wert = this[Column];
			return wert is DBNull ? "" : Convert.ToString(wert, CultureInfo.InvariantCulture);
		}

		public int GetInt32(int Ordinal)
		{
			return Convert.ToInt32(this[Ordinal], CultureInfo.InvariantCulture);
		}

		public int GetInt32(string Column)
		{
			return GetInt32(GetOrdinal(Column));
		}

		public byte GetByte(string Column)
		{
			return Convert.ToByte(this[Column], CultureInfo.InvariantCulture);
		}

		public int GetNullsafeInt(int Ordinal, int Default)
		{
			return this[Ordinal] is DBNull ? Default : GetInt32(Ordinal);
		}

		/// <summary>
		/// Setzt den Datensatzzeiger auf die erste Zeile, deren Wert in Column als Text gleich Value
		/// ist (ohne Groß-/Kleinschreibung); ohne Treffer bleibt er stehen.
		/// </summary>
		public bool Locate(string Column, string Value)
		{
			int ordinal = GetOrdinal(Column);
			for (int i = 0; i < tabelle.Rows.Count; i++)
			{
				// A NULL cell converts to an empty string, so a Value of "" finds the first NULL.
				if (string.Equals(Convert.ToString(tabelle.Rows[i][ordinal], CultureInfo.InvariantCulture), Value, StringComparison.OrdinalIgnoreCase))
				{
					cursor = i;
					return true;
				}
			}
			return false;
		}

		public void AddRow()
		{
			DataRow row = tabelle.NewRow();
			if (tabelle.Columns.Contains(StatusSpalte))
			{
				row[StatusSpalte] = (int)RecStats.REC_NEW;
			}
			tabelle.Rows.Add(row);
			// The new row becomes the current row, so the indexer sets its values next.
			cursor = tabelle.Rows.Count - 1;
		}

		public void AddDataRow(DataRow Row)
		{
			// The copy is added in the Added state, so the next Update inserts it.
			tabelle.Rows.Add(Row.ItemArray);
		}

		public void DeleteRow(int Cursor)
		{
			// Removes the row from memory only; Update issues no DELETE for it.
			tabelle.Rows.RemoveAt(Cursor);
		}

		public void Update(TransMode Mode = TransMode.AutoCommit)
		{
			if (tabellenName == null)
			{
				throw new InvalidOperationException("Eine Abfrage ohne Tabellennamen kann nicht gespeichert werden.");
			}
			// Loaded and already saved rows are Unchanged and are skipped; only Added and Modified
			// rows are written, in table order.
			foreach (DataRow row in tabelle.Rows)
			{
				if (row.RowState == DataRowState.Added)
				{
					Einfuegen(row);
				}
				else if (row.RowState == DataRowState.Modified)
				{
					Aendern(row);
				}
			}
			// Current values become the new originals, so a second Update writes nothing. If a
			// statement throws, this line is not reached and all rows keep their state.
			tabelle.AcceptChanges();
		}

		private void Einfuegen(DataRow Row)
		{
			// NULL columns are left out so that the table's defaults apply to them.
			List<DataColumn> spalten = datenbankSpalten.Where(c => !(Row[c] is DBNull)).ToList();
			Parameter[] werte = spalten.Select((c, i) => new Parameter("p" + i, Row[c])).ToArray();
			string sql = "INSERT INTO `" + tabellenName + "` (" + string.Join(",", spalten.Select(c => "`" + c.ColumnName + "`"))
				+ ") VALUES (" + string.Join(",", werte.Select(p => "@" + p.Name)) + ")";
			using (MySqlCommand cmd = dbc.Befehl(sql, werte))
			{
				cmd.ExecuteNonQuery();
				// Only for a single-column key whose value is still NULL; the generated value is
				// written back into the row.
				if (AutoInc && schluessel.Length == 1 && Row[schluessel[0]] is DBNull)
				{
					Row[schluessel[0]] = cmd.LastInsertedId;
				}
			}
		}

		private void Aendern(DataRow Row)
		{
			// Gleich treats values with the same invariant text as equal, e.g. an original 5 read
			// as a number and a new "5" count as unchanged.
			List<DataColumn> geaendert = datenbankSpalten.Where(c => !Gleich(Row[c, DataRowVersion.Original], Row[c])).ToList();
			if (geaendert.Count == 0)
			{
				return;
			}
			if (schluessel.Length == 0)
			{
				throw new InvalidOperationException("Die Tabelle '" + tabellenName + "' hat keinen Schlüssel zum Speichern.");
			}
			List<Parameter> werte = geaendert.Select((c, i) => new Parameter("p" + i, Row[c])).ToList();
			// Key values come from the original version, so a row whose key was edited is still
			// found under its stored key.
			List<Parameter> keys = schluessel.Select((k, i) => new Parameter("k" + i, Row[k, DataRowVersion.Original])).ToList();
			string sql = "UPDATE `" + tabellenName + "` SET " + string.Join(",", geaendert.Select((c, i) => "`" + c.ColumnName + "`=@p" + i))
				+ " WHERE " + string.Join(" AND ", schluessel.Select((k, i) => "`" + k + "`=@k" + i));
			using (MySqlCommand cmd = dbc.Befehl(sql, werte.Concat(keys).ToArray()))
			{
				cmd.ExecuteNonQuery();
			}
		}

		private static bool Gleich(object A, object B)
		{
			return Equals(A, B) || (!(A is DBNull) && !(B is DBNull)
				&& Convert.ToString(A, CultureInfo.InvariantCulture) == Convert.ToString(B, CultureInfo.InvariantCulture));
		}
	}
}
