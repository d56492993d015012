using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Tools;

namespace WindowsControlLibrary.Base
{
	public enum GlobalGroup { Mandant }

	/// <summary>
	/// Die laufende Anwendung: Version und Paket der gestarteten .exe.
	/// </summary>
	public static class CurrentAnwendung
	{
		private static readonly Assembly anwendung = Assembly.GetEntryAssembly() ?? typeof(CurrentAnwendung).Assembly;

		public static Version Version { get; } = anwendung.GetName().Version;

		/// <summary>
		/// Das Paket, dessen ExeDatei gestartet wurde; sonst SyneLin.
		/// </summary>
		public static FenvitoPaket FenvitoPaket { get; } = EnumWrapper.GetValues<FenvitoPaket>()
			.FirstOrDefault(f => string.Equals(f.ExeDatei, Path.GetFileName(anwendung.Location), StringComparison.OrdinalIgnoreCase)) ?? FenvitoPaket.Admin;

		/// <summary>
		/// Einstellung ZetaStandloneModus (1) unter HKCU\SOFTWARE\Valnefen\FENVITO.
		/// </summary>
		public static bool ZetaStandloneModus
		{
			get
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valnefen\FENVITO"))
				{
					return Convert.ToInt32(key?.GetValue("ZetaStandloneModus", 0) ?? 0) == 1;
				}
			}
		}
	}
}
