/*
 * Singleton that sends a license key to the update service's InstallConfirm operation and returns
 * its string array. Each call creates a new client from the same endpoint configuration name as
 * AutoUpdater.
 */
using ZenleRa.Windows.Service.Updater.ZenleRaUpdateService;
using System.ServiceModel;

namespace ZenleRa.Windows.Service.Updater {
    public class InstallController {
        static InstallController current = new InstallController();
        InstallController() {}
        public static InstallController Current{
            get{
                return current;
            }
        }

        public string[] EnterLicenseKey(string licenseKey) {
            var client = new UpdateClient("BasicHttpBinding_IUpdate");
            return client.InstallConfirm(licenseKey);
        }
    }
}
