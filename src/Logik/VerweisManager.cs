using System;
using System.Collections.Generic;
using System.Linq;
using Daten;
using SyneLin;
using WindowsControlLibrary.Base;

namespace Logik
{
	public class VerweisManager
	{
		public static VerweisManager Instanz { get; } = new VerweisManager();

		private VerweisManager()
		{
		}

		/// <summary>
		/// Zeigt die Neuigkeiten bis zur Version und fragt, ob das Update weitergehen soll (mit
		/// Abbrechbar Ja/Nein, sonst nur zur Kenntnis). Liefert false, wenn der Anwender abbricht.
		/// </summary>
		public bool ShowNewsDialog(Version Version, bool Abbrechbar)
		{
			List<DokumentationManager.Dokument> news = DokumentationManager.GetNews(ProgressDialogNone.Instanz, out string fehler)
				.Where(d => d.UpdElement.Version <= Version).ToList();
			string text = "Neuigkeiten bis Version " + Tools.VersionHelper.Format(Version, false) + ":\r\n"
				+ string.Join("\r\n", news.Select(d => d.UpdElement.ElementName)) + fehler;
			if (!Abbrechbar)
			{
				Daten.VerweisManager.SendMessage(text, "Neuigkeiten", null, null, null, MessageOutput.MessageBox);
				return true;
			}
			return Daten.VerweisManager.SendMessage(text + "\r\n\r\nSoll die Aktualisierung fortgesetzt werden?", "Neuigkeiten", MessageType.Question, MessageOptions.YesNo) == MessageOption.Yes;
		}
	}
}
