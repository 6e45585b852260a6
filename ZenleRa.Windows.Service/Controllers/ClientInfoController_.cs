/*
 * Holds the service's client identity (id, license key, secret key) as one shared instance, loaded
 * from a settings.bin text file beside the entry assembly. GetClientInfo returns null until
 * LoadClientInfo has run. A file holding a single line is treated as a bare license key:
 * InstallController exchanges it for an id and secret, and the file is rewritten in the three-line
 * form that later loads read back.
 */
#region Usings
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ServiceModel;
using ZenleRa.Windows.Service.Common;
using ZenleRa.Data.Model.Public;
using System.IO;
using System.Timers;
using System.Net.NetworkInformation;
using ZenleRa.Windows.Service.Updater;

#endregion

namespace ZenleRa.Windows.Service.Controllers
{
    public class ClientInfoController_
    {
        ClientInfoController_()
        {
        }
        /// <summary>
        /// Created when the type initializes; the private constructor keeps this the only instance.
        /// </summary>
        static ClientInfoController_ current = new ClientInfoController_();
        public static ClientInfoController_ Current
        {
            get { return current; }
        }

        ServiceClientInfo clientInfo = null;

        public void LoadClientInfo()
        {
            string clientInfoString = string.Empty;
            using (TextReader reader = new StreamReader(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "settings.bin")))
            {
                clientInfoString = reader.ReadToEnd();
            }

            // Blank lines are dropped, so the newline WriteLine leaves after the last value adds
            // no entry.
            string[] lines = clientInfoString.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Any other count is read by position below, so the file must then hold at least three
            // lines.
            if (lines.Length == 1)
            {
                string[] keyPair = InstallController.Current.EnterLicenseKey(lines[0]);
                clientInfo = new ServiceClientInfo();
                clientInfo.Id = keyPair[0];
                clientInfo.SecretKey = keyPair[1];
                clientInfo.LicenseKey = lines[0];

                // After this rewrite the file has three lines, so later loads skip the license key
                // exchange.
                SaveClientInfo(clientInfo);
                return;
            }

            //Read client info
            clientInfo = new ServiceClientInfo();
            // The order matches SaveClientInfo: Id, then LicenseKey, then SecretKey.
            clientInfo.Id = lines[0];
            clientInfo.LicenseKey = lines[1];
            clientInfo.SecretKey = lines[2];
        }

        public ServiceClientInfo GetClientInfo()
        {
            return this.clientInfo;
        }

        private void SaveClientInfo(ServiceClientInfo clientInfo)
        {
            using (TextWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "settings.bin")))
            {
                writer.WriteLine(clientInfo.Id);
                writer.WriteLine(clientInfo.LicenseKey);
                writer.WriteLine(clientInfo.SecretKey);
                writer.Close();
            }
        }
    }
}
