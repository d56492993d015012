/*
 * Builds the update server's file tree on disk for tests. Einrichten empties the root and stores a
 * server address in the current user's registry. Datei writes single files, and Paket writes an
 * index.txt plus one zip per package name. Every path passed in is relative to Wurzel.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Tests
{
	/// <summary>
	/// Der Ordner des Update-Server-Stand-ins (stubs/nginx.conf); die Update-URLs zeigen dorthin.
	/// </summary>
	internal static class Updateserver
	{
		internal const string Wurzel = "/tmp/backend-update";

		/// <summary>
		/// Only subfolders are removed, so files lying directly in Wurzel stay; the address goes
		/// under the UpdServer value.
		/// </summary>
		internal static void Einrichten(string Adresse = "http://127.0.0.1:8080")
		{
			if (Directory.Exists(Wurzel))
			{
				foreach (string ordner in Directory.GetDirectories(Wurzel))
					Directory.Delete(ordner, true);
			}
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valnefen\FENVITO"))
				key.SetValue("UpdServer", Adresse);
		}

		internal static string Datei(string Pfad, string Inhalt = "")
		{
			string datei = Path.Combine(Wurzel, Pfad);
			Directory.CreateDirectory(Path.GetDirectoryName(datei));
			File.WriteAllText(datei, Inhalt);
			return datei;
		}

		/// <summary>
		/// Legt ein Paket an: index.txt (Paket, Hash, Größe, Datei) und je Paket eine Zip-Datei.
		/// </summary>
		internal static void Paket(string Ordner, params (string Paket, string Datei, string Inhalt)[] Dateien)
		{
			using (MD5 md5 = MD5.Create())
			{
				// Each index line is tab-separated: package, lowercase hex MD5 of the UTF-8
				// content, byte count and path; lines are joined with CRLF, and an empty content
				// gives size 0.
				Datei(Ordner + "/index.txt", string.Join("\r\n", Dateien.Select(d => d.Paket + "\t"
					+ string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(d.Inhalt)).Select(b => b.ToString("x2"))) + "\t" + Encoding.UTF8.GetByteCount(d.Inhalt) + "\t" + d.Datei)));
			}
			// Entries with the same package name share one zip. Zips of package names not passed
			// again are left in place, which the failure case in PaketTests relies on.
			foreach (var paket in Dateien.GroupBy(d => d.Paket))
			{
				string datei = Path.Combine(Wurzel, Ordner, paket.Key + ".zip");
				// ZipFile.Open in Create mode fails on an existing file, so any zip from an
				// earlier call is deleted first.
				File.Delete(datei);
				using (ZipArchive zip = ZipFile.Open(datei, ZipArchiveMode.Create))
				{
					foreach (var d in paket)
					{
						using (StreamWriter w = new StreamWriter(zip.CreateEntry(d.Datei).Open()))
							w.Write(d.Inhalt);
					}
				}
			}
		}
	}
}
