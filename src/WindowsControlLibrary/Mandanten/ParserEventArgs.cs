/*
 * Event data carrying one integer value, passed to parser event handlers.
 */
using System;

namespace WindowsControlLibrary.Mandanten
{
	public class ParserEventArgs : EventArgs
	{
		public readonly int Wert;

		public ParserEventArgs(int wert)
		{
			Wert = wert;
		}
	}
}
