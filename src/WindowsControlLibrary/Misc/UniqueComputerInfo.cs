using System.Linq;
using System.Net.NetworkInformation;

namespace WindowsControlLibrary.Misc
{
	public static class UniqueComputerInfo
	{
		/// <summary>
		/// Die MAC-Adresse der ersten Netzwerkkarte, die kein Loopback ist; sonst "".
		/// </summary>
		public static string GetMacAddress()
		{
			return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length > 0 && a.Trim('0').Length > 0).OrderBy(a => a).FirstOrDefault() ?? "";
		}
	}
}
