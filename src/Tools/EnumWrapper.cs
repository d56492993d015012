using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Tools
{
	/// <summary>
	/// Basis der Aufzählungsklassen: jede Ausprägung ist ein öffentliches statisches Feld der
	/// abgeleiteten Klasse mit eigener ID.
	/// </summary>
	public abstract class EnumWrapper
	{
		protected EnumWrapper(int ID, string Bezeichnung, string UniqueKey = null)
		{
			this.ID = ID;
			this.Bezeichnung = Bezeichnung;
			this.UniqueKey = UniqueKey;
		}

		public int ID { get; }

		public string Bezeichnung { get; }

		public string UniqueKey { get; }

		public override string ToString()
		{
			return Bezeichnung;
		}

		public static IEnumerable<T> GetValues<T>() where T : EnumWrapper
		{
			return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => f.FieldType == typeof(T)).Select(f => (T)f.GetValue(null));
		}

		/// <summary>
		/// Liefert die Ausprägung mit der ID, sonst null.
		/// </summary>
		public static T GetByID<T>(int ID) where T : EnumWrapper
		{
			return GetValues<T>().FirstOrDefault(w => w.ID == ID);
		}
	}
}
