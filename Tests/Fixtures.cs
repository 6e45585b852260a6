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

        private static Process updateServer;

        public static void StartUpdateServer()
        {
            if (updateServer != null)
            {
                return;
            }
            Directory.CreateDirectory(UpdateFolder);
            updateServer = StartStub("UpdateServer", UpdateFolder);
            // it prints its address once the host is open
            updateServer.StandardOutput.ReadLine();
        }

        public static Process StartStub(string name, string arguments)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(RepositoryFolder, "stubs", name, "bin", "Debug", "net48", name + ".exe") + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            var process = Process.Start(info);
            Stubs.Add(process);
            return process;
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
                    stub.Kill();
                }
                catch
                {
                }
            }
        }
    }
}
