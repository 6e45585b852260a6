using System.ServiceProcess;
using ZenleRa.Windows.Service.Controllers;
using ZenleRa.Windows.Service.Updater;

namespace ZenleRa.Windows.Service
{
	/// <summary>
	/// The Windows service: starts and stops the controllers through StartupController.
	/// </summary>
	public class ZenleRaService : ServiceBase
	{
		public ZenleRaService()
		{
			this.ServiceName = AutoUpdater.SERVICE_NAME;
		}

		protected override void OnStart(string[] args)
		{
			StartupController.Current.Start();
		}

		protected override void OnStop()
		{
			StartupController.Current.Stop();
		}
	}
}
