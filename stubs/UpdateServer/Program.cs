// Stand-in for the maker's update and licence server, which can't be had here.
// Serves the project's IUpdate contract over basicHttpBinding from a folder:
// version.txt is the current version and Update.zip the package. Being the
// licence server, it refuses every InstallConfirm.
using System;
using System.IO;
using System.ServiceModel;
using ZenleRa.Windows.Service.Common.ZenleRaUpdateService;

namespace UpdateServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UpdateService : IUpdate
    {
        private readonly string folder;

        public UpdateService(string folder)
        {
            this.folder = folder;
        }

        public string GetCurrentVersion()
        {
            var file = Path.Combine(this.folder, "version.txt");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
        }

        public byte[] DownloadCurrentVersion()
        {
            return File.ReadAllBytes(Path.Combine(this.folder, "Update.zip"));
        }

        public string[] InstallConfirm(string licenseKey)
        {
            Console.WriteLine("InstallConfirm refused: " + licenseKey);
            throw new FaultException("Licence key not accepted");
        }

        public string GetCurrentVersionArchiver()
        {
            throw new FaultException("Not served");
        }

        public byte[] DownloadCurrentVersionArchiver()
        {
            throw new FaultException("Not served");
        }
    }

    public static class Program
    {
        // UpdateServer.exe FOLDER [ADDRESS]
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            var address = args.Length > 1 ? args[1] : "http://localhost:8733/Update.svc";
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = 67108864 };
            using (var host = new ServiceHost(new UpdateService(folder)))
            {
                host.AddServiceEndpoint(typeof(IUpdate), binding, address);
                host.Open();
                Console.WriteLine("Update server on " + address + " serving " + folder);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
