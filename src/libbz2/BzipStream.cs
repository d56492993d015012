/*
 * Compresses and decompresses whole byte arrays with SharpZipLib. Instead of throwing, both
 * methods return null and set a per-thread error code of 1, which GetLastError reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace WindowsControlLibrary.Bzip2
{
	/// <summary>
	/// bzip2-Kompression ganzer Puffer. GetLastError() liefert 0 nach einem erfolgreichen Aufruf.
	/// </summary>
	public static class BzipStream
	{
		[ThreadStatic]
		private static int lastError;

		public static byte[] Compress(byte[] Data, int BlockSize)
		{
			try
			{
				using (MemoryStream ziel = new MemoryStream())
				{
					using (BZip2OutputStream bz = new BZip2OutputStream(ziel, BlockSize))
					{
						bz.Write(Data, 0, Data.Length);
					}
					lastError = 0;
					return ziel.ToArray();
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message, "BzipStream.Compress");
				lastError = 1;
				return null;
			}
		}

		public static byte[] Decompress(byte[] Data)
		{
			try
			{
				using (MemoryStream ziel = new MemoryStream())
				{
					// false leaves both streams open, so ziel can still be read.
					BZip2.Decompress(new MemoryStream(Data), ziel, false);
					lastError = 0;
					return ziel.ToArray();
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message, "BzipStream.Decompress");
				lastError = 1;
				return null;
			}
		}

		public static int GetLastError()
		{
			return lastError;
		}
	}
}
