/*
 * Holds one text in several languages as a dictionary keyed by language code, read from and
 * written back to a JSON object. Text that is not a parseable object is kept as the text of the
 * constructor's language.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WindowsControlLibrary.Globalization;

namespace DatabaseLibrary.JSON
{
	/// <summary>
	/// Mehrsprachiger Text als JSON-Objekt, Schlüssel sind die ISO-639-2B-Codes in Kleinbuchstaben,
	/// z. B. {"ger":"Jahresurlaub","eng":"Annual holiday"}. Ein Text, der kein solches Objekt ist,
	/// gilt als Text der Sprache, mit der das Objekt erzeugt wurde.
	/// </summary>
	public class ZJson
	{
		private readonly IsoCode sprache;
		private readonly Dictionary<string, string> texte = new Dictionary<string, string>();

		public ZJson(IsoCode Code, string Json)
		{
			sprache = Code;
			if (string.IsNullOrWhiteSpace(Json))
			{
				return;
			}
			// Only text that starts with { is tried as JSON; if parsing fails, the whole text
			// falls through to the default language.
			if (Json.Trim().StartsWith("{"))
			{
				try
				{
					foreach (JProperty p in JObject.Parse(Json).Properties())
					{
						// A JSON null stays null, and numbers or nested values are kept as their
						// JSON text, e.g. 5 becomes "5".
						texte[p.Name] = p.Value.Type == JTokenType.Null ? null : p.Value.ToString();
					}
					return;
				}
				catch (JsonReaderException)
				{
				}
			}
			texte[Code.Code] = Json;
		}

		/// <summary>
		/// Also true when there are no entries at all.
		/// </summary>
		public bool IsEmpty => texte.Values.All(string.IsNullOrEmpty);

		public IEnumerable<string> Keys => texte.Keys.ToList();

		public string JSON => JsonConvert.SerializeObject(texte);

		public string GetString()
		{
			return GetString(sprache);
		}

		public string GetString(IsoCode Code)
		{
			return GetString(Code.Code);
		}

		public string GetString(string Lang)
		{
			// A missing language gives null; there is no fallback to another language.
			return texte.TryGetValue(Lang, out string text) ? text : null;
		}

		public void SetString(string Lang, string Value)
		{
			texte[Lang] = Value;
		}

		public static string SerializeObject(object Value, bool Indented)
		{
			return JsonConvert.SerializeObject(Value, Indented ? Formatting.Indented : Formatting.None);
		}

		public static T DeserializeObject<T>(string Json)
		{
			return JsonConvert.DeserializeObject<T>(Json);
		}

		public static string Reformat_Indented(string Json)
		{
			return JToken.Parse(Json).ToString(Formatting.Indented);
		}

		public static string Reformat_NoIndented(string Json)
		{
			return JToken.Parse(Json).ToString(Formatting.None);
		}
	}
}
