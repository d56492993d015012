using System;
using System.IO;

namespace FormularModul.CRXI_R2
{
	public interface IKernel
	{
		object LoadFormularFromDatei(Formular Formular, string Datei);
	}

	/// <summary>
	/// Liest Formular-Dateien (.rpt) in ein Formular.
	/// </summary>
	public class KernelBase : IKernel
	{
		public static IKernel CreateKernel()
		{
			return new KernelBase();
		}

		/// <summary>
		/// Übernimmt den Inhalt der Datei in Formular.Daten; null, wenn sie nicht gelesen werden kann.
		/// </summary>
		public object LoadFormularFromDatei(Formular Formular, string Datei)
		{
			try
			{
				Formular.Daten = File.ReadAllBytes(Datei);
				return Formular;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return null;
			}
		}
	}
}
