using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Daten
{
	/// <summary>
	/// Meldungen an den Anwender. Jede Meldung wird mit Trace.WriteLine protokolliert; Protocol
	/// sammelt sie außerdem im ProtokollCache, MessageBox zeigt sie als Dialog und liefert die
	/// Antwort, Popup zeigt sie, ohne den Aufrufer anzuhalten; mehrere Popups erscheinen nacheinander,
	/// das nächste, sobald das vorige geschlossen ist. Ohne Angabe gehen Fragen als Dialog und alle
	/// anderen Meldungen ins Protokoll.
	/// </summary>
	public static class VerweisManager
	{
		private static readonly object popupSperre = new object();

		public static MessageOption SendMessage(string Message)
		{
			return SendMessage(Message, null, null, null, null, null);
		}

		public static MessageOption SendMessage(string message, string caption = null, MessageType? type = null, MessageOutput? output = null)
		{
			return SendMessage(message, caption, type, null, null, output);
		}

		public static MessageOption SendMessage(string Message, string Caption = null, MessageType? MessageType = null, MessageOptions? MessageOptions = null, IWin32Window Owner = null, MessageOutput? MessageHandling = null)
		{
			MessageOutput ausgabe = MessageHandling ?? (MessageOptions.HasValue ? MessageOutput.MessageBox : MessageOutput.Protocol);
			Trace.WriteLine(Message, Caption ?? ausgabe.ToString());
			if (ausgabe.HasFlag(MessageOutput.Protocol))
			{
				ProtokollCache.Add(Message);
			}
			MessageBoxIcon symbol = MessageType == Daten.MessageType.Warning ? MessageBoxIcon.Warning
				: MessageType == Daten.MessageType.Question ? MessageBoxIcon.Question : MessageBoxIcon.None;
			if (ausgabe.HasFlag(MessageOutput.Popup))
			{
				new Thread(() =>
				{
					lock (popupSperre)
					{
						MessageBox.Show(Message, Caption ?? "", MessageBoxButtons.OK, symbol);
					}
				}) { IsBackground = true }.Start();
			}
			if (!ausgabe.HasFlag(MessageOutput.MessageBox))
			{
				return MessageOption.OK;
			}
			MessageBoxButtons knoepfe = MessageOptions == Daten.MessageOptions.YesNo ? MessageBoxButtons.YesNo
				: MessageOptions == Daten.MessageOptions.NoYesCancel ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.OK;
			MessageBoxDefaultButton vorgabe = MessageOptions == Daten.MessageOptions.NoYesCancel ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
			switch (MessageBox.Show(Owner, Message, Caption ?? "", knoepfe, symbol, vorgabe))
			{
				case DialogResult.Yes:
					return MessageOption.Yes;
				case DialogResult.No:
					return MessageOption.No;
				case DialogResult.Cancel:
					return MessageOption.Cancel;
				default:
					return MessageOption.OK;
			}
		}

		/// <summary>
		/// Meldet eine Ausnahme, ohne Angabe ins Protokoll. eigeneAnwendung nennt die Quelle.
		/// </summary>
		public static void SendException(Exception ex, string Message = null, string Caption = null, IWin32Window Owner = null, string Details = null, string eigeneAnwendung = null, bool MitStack = false, MessageOutput? MessageHandling = null)
		{
			string text = (Message != null ? Message + "\r\n\r\n" : "") + ex.Message
				+ (Details != null ? "\r\n" + Details : "") + (MitStack ? "\r\n" + ex.StackTrace : "");
			SendMessage(text, Caption ?? eigeneAnwendung ?? "Fehler", null, null, Owner, MessageHandling ?? MessageOutput.Protocol);
		}

		public static DialogResult SendMessage_OBSOLETE(string Message, string Caption, MessageBoxButtons Buttons, MessageBoxIcon Icon = MessageBoxIcon.None)
		{
			Trace.WriteLine(Message, Caption);
			return MessageBox.Show(Message, Caption, Buttons, Icon);
		}
	}
}
