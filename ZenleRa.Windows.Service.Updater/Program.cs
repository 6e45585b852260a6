/*
 * Entry point that only deploys the Update.zip already beside the executable, without checking or
 * downloading.
 */
using ZenleRa.Windows.Service.Updater.ZenleRaUpdateService;
using System.ServiceModel;


namespace ZenleRa.Windows.Service.Updater{
    class Program{
        static void Main(string[] args){
            var autoUpdater = new AutoUpdater();
            autoUpdater.DeployUpdate();
        }
    }
}
