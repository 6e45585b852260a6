/*
 * Runs the installer example as its own process and checks settings.bin. Also checks that
 * ErrorController keeps concurrent writes whole.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZenleRa.Windows.Service.Controllers;

namespace ZenleRa.Tests
{
    public class ServicePartsTests
    {
        [Fact]
        public void InstallerWritesTheLicenceKeyToSettingsInTheInstallFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "zenlera-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var example = Path.Combine(Fixtures.RepositoryFolder, "examples", "InstallExample", "bin", "Debug", "net48", "InstallExample.exe");

            // The mixed-case key shows it is written as given, not lower-cased.
            var install = Process.Start(new ProcessStartInfo("mono", example + " Key-AbC-123 " + folder) { UseShellExecute = false });
            Assert.True(install.WaitForExit(60000));

            Assert.Equal(new[] { "Key-AbC-123" }, File.ReadAllLines(Path.Combine(folder, "settings.bin")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WriteErrorAppendsTimeAndMessageOneWriterAtATime()
        {
            var errorFile = Path.Combine(Fixtures.OutputFolder, "error.txt");
            File.WriteAllText(errorFile, "earlier\n");

            // With 20 parallel writers, each message line must follow a time line that parses. The
            // earlier content stays first, so the file is appended to.
            Parallel.For(0, 20, i => ErrorController.Current.WriteError("message " + i));

            var lines = File.ReadAllLines(errorFile);
            Assert.Equal("earlier", lines[0]);
            for (int i = 0; i < 20; i++)
            {
                int at = Array.IndexOf(lines, "message " + i);
                Assert.True(at > 0);
                DateTime.Parse(lines[at - 1]);
            }
        }
    }
}
