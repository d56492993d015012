using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SyneLin
{
	/// <summary>
	/// Liest Ordner des Update-Servers aus dessen HTML-Verzeichnisliste (Links mit Datum, wie sie
	/// nginx oder Apache mit autoindex schreiben) und lädt Dateien herunter. Ist unter
	/// HKCU\SOFTWARE\Valnefen\FENVITO der Wert UpdServer gesetzt, wird https://HOST/PFAD von
	/// &lt;UpdServer&gt;/HOST/PFAD geholt.
	/// </summary>
	public static class UpdHelper
	{
		private static readonly Regex eintrag = new Regex(@"<a href=""(?<href>[^""?]+)"">[^<]*</a>(?:\s*</td>\s*<td[^>]*>)?\s*(?<datum>\d{1,2}-\w{3}-\d{4} \d{2}:\d{2}|\d{4}-\d{2}-\d{2} \d{2}:\d{2})");

		/// <summary>
		/// Zugriff auf den Test-Kanal (Wert TestKanalZugriff = 1).
		/// </summary>
		public static bool TestKanalZugriff => Convert.ToInt32(Einstellung("TestKanalZugriff") ?? 0) == 1;

		private static object Einstellung(string Name)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valnefen\FENVITO"))
			{
				return key?.GetValue(Name);
			}
		}

		private static Uri Adresse(string Url)
		{
			string server = Einstellung("UpdServer") as string;
			Uri uri = new Uri(Url);
			return string.IsNullOrEmpty(server) ? uri : new Uri(server.TrimEnd('/') + "/" + uri.Host + uri.AbsolutePath);
		}

		private static string Lesen(string Url)
		{
			using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
			{
				return client.DownloadString(Adresse(Url.TrimEnd('/') + "/"));
			}
		}

		/// <summary>
		/// Die Einträge der Verzeichnisliste mit Name (ohne "/" bei Ordnern) und Datum.
		/// </summary>
		private static IEnumerable<(string Name, DateTime Datum)> Eintraege(string Html)
		{
			return eintrag.Matches(Html).Cast<Match>().Select(m => (Uri.UnescapeDataString(m.Groups["href"].Value).TrimEnd('/'),
				DateTime.ParseExact(m.Groups["datum"].Value, new[] { "dd-MMM-yyyy HH:mm", "d-MMM-yyyy HH:mm", "yyyy-MM-dd HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None)));
		}

		/// <summary>
		/// Die Einträge des Ordners, deren Name zum Muster passt.
		/// </summary>
		public static List<UpdElement> BrowseDirectory(string Url, string Pattern)
		{
			return Eintraege(Lesen(Url)).Where(e => Regex.IsMatch(e.Name, Pattern)).Select(e => new UpdElement(Url.TrimEnd('/'), e.Name, e.Datum, Pattern)).ToList();
		}

		/// <summary>
		/// Folgt von Url aus nacheinander den Links, die die Ausdrücke in der Verzeichnisliste finden
		/// (ein Ausdruck je Ebene), und liefert in den erreichten Ordnern die Dateien zum ElementPattern.
		/// </summary>
		public static List<UpdElement> BrowseExternDirectory(string Url, string ElementPattern, List<Regex> UrlErgaenzen)
		{
			List<string> ordner = new List<string> { Url.TrimEnd('/') };
			foreach (Regex ausdruck in UrlErgaenzen)
			{
				ordner = ordner.SelectMany(o => ausdruck.Matches(Lesen(o)).Cast<Match>().Select(m => o + "/" + Uri.UnescapeDataString(m.Value.Trim('"').TrimEnd('/'))))
					.Distinct().ToList();
			}
			return ordner.SelectMany(o => Eintraege(Lesen(o)).Where(e => Regex.IsMatch(e.Name, ElementPattern)).Select(e => new UpdElement(o, e.Name, e.Datum, ElementPattern))).ToList();
		}

		public static void DownloadFile(string Url, string TargetFile)
		{
			using (WebClient client = new WebClient())
			{
				client.DownloadFile(Adresse(Url), TargetFile);
			}
		}
	}
}
