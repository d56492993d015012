using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DatabaseLibrary
{
	public static class DbTools
	{
		/// <summary>
		/// Liefert die Werte als SQL-Tupel, z. B. "('a','b')"; ohne Werte "()".
		/// </summary>
		public static string Tuple2String<T>(IEnumerable<T> Values)
		{
			return "(" + string.Join(",", Values.Select(v => ValueToDBValue(v))) + ")";
		}

		/// <summary>
		/// Liefert den Wert als SQL-Literal: Texte in einfachen Anführungszeichen mit verdoppelten
		/// Anführungszeichen und Backslashes, Zahlen invariant, null als NULL.
		/// </summary>
		public static string ValueToDBValue(object Value)
		{
			switch (Value)
			{
				case null:
				case DBNull _:
					return "NULL";
				case bool b:
					return b ? "1" : "0";
				case DateTime d:
					return "'" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
				case string _:
					break;
				case IFormattable f:
					return f.ToString(null, CultureInfo.InvariantCulture);
			}
			return "'" + Value.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
		}
	}
}
