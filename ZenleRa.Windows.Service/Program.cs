using System.ServiceProcess;

namespace ZenleRa.Windows.Service
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			// Runs the one Windows service of this process under the Service Control Manager.
			ServiceBase[] ServicesToRun = new ServiceBase[] { new ZenleRaService() };

			ServiceBase.Run(ServicesToRun);
		}
	}
}
