/*
 * Event data carrying one text line for tab structure change notifications.
 */
using System;

namespace WindowsControlLibrary.Mandanten
{
	public class TabStructChangedEventArgs : EventArgs
	{
		public readonly string Line;

		public TabStructChangedEventArgs(string Linie)
		{
			Line = Linie;
		}
	}
}
