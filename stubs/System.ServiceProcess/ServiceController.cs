// Stand-in für den Windows-Dienstmanager, den es auf diesen Rechnern nicht gibt (Monos
// ServiceController wirft NotImplementedException). Liest die Einträge, die der Stand-in
// stubs/sc.exe im Ordner <Temp>/backend-dienste führt: je Dienst ein Ordner mit der Datei status.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

	public class ServiceController : IDisposable
	{
		private static string Ordner => Path.Combine(Path.GetTempPath(), "backend-dienste");

		public ServiceController(string Name)
		{
			ServiceName = Name;
		}

		public string ServiceName { get; }

		public ServiceControllerStatus Status
		{
			get
			{
				string datei = Path.Combine(Ordner, ServiceName, "status");
				if (!File.Exists(datei))
				{
					throw new InvalidOperationException("Der Dienst '" + ServiceName + "' wurde nicht gefunden.");
				}
				return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(datei).Trim().Replace("_", ""), true);
			}
		}

		public void Dispose()
		{
		}

		public static ServiceController[] GetServices()
		{
			return Directory.Exists(Ordner) ? Directory.GetDirectories(Ordner).Select(d => new ServiceController(Path.GetFileName(d))).ToArray() : new ServiceController[0];
		}
	}
}
