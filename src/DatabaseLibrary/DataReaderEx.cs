/*
 * Walks a DataTable that the connection has already filled, row by row, giving typed access to the
 * current row; disposing the reader also disposes the table.
 */
using System;
using System.Data;
using System.Globalization;

namespace DatabaseLibrary
{
	/// <summary>
	/// Liest ein vollständig geladenes Abfrageergebnis zeilenweise.
	/// </summary>
	public class DataReaderEx : IDisposable
	{
		private readonly DataTable tabelle;
		/// <summary>
		/// Starts before the first row, so the first Read moves to row 0, and on an empty result it
		/// returns false at once.
		/// </summary>
		private int zeile = -1;

		internal DataReaderEx(DataTable Tabelle)
		{
			tabelle = Tabelle;
		}

		public int FieldCount => tabelle.Columns.Count;

		public bool Read()
		{
			return ++zeile < tabelle.Rows.Count;
		}

		public string GetString(int Ordinal)
		{
			return Convert.ToString(tabelle.Rows[zeile][Ordinal], CultureInfo.InvariantCulture);
		}

		public string GetString(string Name)
		{
			return GetString(tabelle.Columns.IndexOf(Name));
		}

		public int GetInt32(int Ordinal)
		{
			return Convert.ToInt32(tabelle.Rows[zeile][Ordinal], CultureInfo.InvariantCulture);
		}

		public void Dispose()
		{
			tabelle.Dispose();
		}
	}
}
