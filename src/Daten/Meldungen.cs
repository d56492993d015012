/*
 * Enums for message kinds and answers; MessageOutput values combine as flags, and Messagebox is an
 * alias of MessageBox.
 */
using System;

namespace Daten
{
	public enum MessageType { Warning, Question }

	public enum MessageOptions { YesNo, NoYesCancel }

	public enum MessageOption { OK, Yes, No, Cancel }

	[Flags]
	public enum MessageOutput
	{
		Protocol = 1,
		LOG = 2,
		MessageBox = 4,
		Messagebox = MessageBox,
		Popup = 8
	}
}
