// Does the installer host's part, which Mono's installutil can't (it hands the installer no
// parameters): runs the service's ProjectInstaller with the licence key and install folder.
//   mono InstallExample.exe LICENCE-KEY INSTALLDIR
using System;
using System.Collections;
using System.Configuration.Install;
using ZenleRa.Windows.Service;

namespace InstallExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var installer = new ProjectInstaller();
            // set as given: Mono's InstallContext lower-cases "key=value" arguments, values too
            installer.Context = new InstallContext();
            installer.Context.Parameters["licenseKey"] = args[0];
            installer.Context.Parameters["INSTALLDIR"] = args[1];
            installer.Install(new Hashtable());
            Console.WriteLine("Installed");
        }
    }
}
