using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using ZenleRa.Windows.Service.Common.Controllers;
using ZenleRa.Windows.Service.Controllers;

// The controllers are process-wide singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(ZenleRa.Tests.StopAll))]

namespace ZenleRa.Tests
{
    /// <summary>
    /// The stand-ins the tests run against, started once and ended with the test process.
    /// </summary>
    internal static class Fixtures
    {
        public static readonly string OutputFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        public static readonly string RepositoryFolder = Path.GetFullPath(Path.Combine(OutputFolder, "..", "..", "..", ".."));
        public static readonly string UpdateFolder = Path.Combine(Path.GetTempPath(), "zenlera-update-" + Process.GetCurrentProcess().Id);

        public static readonly string UnitsFile = Path.Combine(Path.GetTempPath(), "zenlera-units-" + Process.GetCurrentProcess().Id + ".txt");

        private static Process updateServer;
        private static CloudLink link;

        /// <summary>
        /// The modem stand-in on /dev/ttyUSB0 and the service's unit communication started as
        /// StartupController starts it, with the units file as given; returns the server link.
        /// </summary>
        public static CloudLink StartRadio(string units)
        {
            File.WriteAllText(UnitsFile, units);
            if (link == null)
            {
                link = CloudLink.Connect();
                CloudLink.ListenForMessages();
                var socat = new ProcessStartInfo("socat", "PTY,link=/dev/ttyUSB0,raw,echo=0 \"EXEC:mono " + StubPath("Modem") + " " + UnitsFile + "\"");
                socat.UseShellExecute = false;
                Stubs.Add(Process.Start(socat));
                WaitFor(() => File.Exists("/dev/ttyUSB0"), 10);
                MobileUnitCommunicationController.Current.Start();
                // -3 until the port search has found the modem
                WaitFor(() => BitConverter.ToInt32(link.Send(1, 0, null).Item2, 0) != -3, 60);
            }
            return link;
        }

        public static void StartUpdateServer()
        {
            if (updateServer != null)
            {
                return;
            }
            Directory.CreateDirectory(UpdateFolder);
            var info = new ProcessStartInfo("mono", StubPath("UpdateServer") + " " + UpdateFolder);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            updateServer = Process.Start(info);
            Stubs.Add(updateServer);
            // it prints its address once the host is open
            updateServer.StandardOutput.ReadLine();
        }

        private static string StubPath(string name)
        {
            return Path.Combine(RepositoryFolder, "stubs", name, "bin", "Debug", "net48", name + ".exe");
        }

        /// <summary>
        /// Writes settings.bin beside the test exe, as the installer or registration leaves it, and loads it.
        /// </summary>
        public static void LoadClientInfo(string settings)
        {
            File.WriteAllText(Path.Combine(OutputFolder, ClientInfoController.SETTINGS_FILE), settings);
            ClientInfoController.Current.LoadClientInfo();
        }

        public static readonly System.Collections.Generic.List<Process> Stubs = new System.Collections.Generic.List<Process>();

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }

    /// <summary>
    /// Stops the service's parts as OnStop does, and the stand-ins, once the tests are done.
    /// </summary>
    public class StopAll : IDisposable
    {
        public void Dispose()
        {
            StartupController.Current.Stop();
            foreach (var stub in Fixtures.Stubs)
            {
                try
                {
                    // a plain kill, so that socat removes its link
                    Process.Start("kill", stub.Id.ToString()).WaitForExit();
                }
                catch
                {
                }
            }
        }
    }
}
