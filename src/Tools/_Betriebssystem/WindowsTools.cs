using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Tools._Betriebssystem
{
	public static class WindowsTools
	{
		/// <summary>
		/// Legt auf dem Desktop die Verknüpfung "&lt;Name&gt;.url" auf das Ziel an oder ersetzt sie.
		/// </summary>
		public static void CreateDesktopShortcut(string Target, string Name)
		{
			string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			Directory.CreateDirectory(desktop);
			File.WriteAllText(Path.Combine(desktop, Name + ".url"), "[InternetShortcut]\r\nURL=" + new Uri(Path.GetFullPath(Target)).AbsoluteUri
				+ "\r\nWorkingDirectory=" + Path.GetDirectoryName(Path.GetFullPath(Target)) + "\r\n");
		}
	}

	public static class ProcessHelper
	{
		/// <summary>
		/// Führt die Befehlszeile aus und wirft, wenn sie mit einem Fehler endet, mit ihrer Ausgabe.
		/// </summary>
		public static void RunProcess(string CommandLine, string DisplayName)
		{
			Match teile = Regex.Match(CommandLine, @"^\s*(""(?<exe>[^""]+)""|(?<exe>\S+))\s*(?<argumente>.*)$");
			ProcessStartInfo psi = new ProcessStartInfo(teile.Groups["exe"].Value, teile.Groups["argumente"].Value)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (Process prozess = Process.Start(psi))
			{
				string fehler = prozess.StandardError.ReadToEndAsync().Result;
				string ausgabe = prozess.StandardOutput.ReadToEnd();
				prozess.WaitForExit();
				Trace.WriteLine(CommandLine + "\r\n" + ausgabe + fehler, DisplayName);
				if (prozess.ExitCode != 0)
				{
					throw new Exception(DisplayName + " fehlgeschlagen (Exitcode " + prozess.ExitCode + "):\r\n" + (ausgabe + fehler).Trim());
				}
			}
		}
	}
}
