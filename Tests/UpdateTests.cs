/*
 * Each test's constructor starts the update server; Fixtures starts it only once. The first test
 * drives UpdateController.CheckUpdateNow against version.txt and Update.zip in the update folder,
 * through to the updater extracting the package into the output folder. The second runs the
 * updater alone in a temp folder. The third loads settings that hold only a licence key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using Ionic.Zip;
using Xunit;
using ZenleRa.Windows.Service.Common.Controllers;
using ZenleRa.Windows.Service.Controllers;

namespace ZenleRa.Tests
{
    public class UpdateTests
    {
        public UpdateTests()
        {
            Fixtures.StartUpdateServer();
        }

        /// <summary>
        /// Writes a zip holding one text entry.
        /// </summary>
        private static void WritePackage(string zipPath, string entryName, string text)
        {
            using (var zip = new ZipFile())
            {
                zip.AddEntry(entryName, text);
                zip.Save(zipPath);
            }
        }

        [Fact]
        public void UpdateCheckDownloadsANewVersionAndStartsTheUpdater()
        {
            // A name unique to this run, so its appearance proves this package was extracted.
            var marker = "marker-" + Guid.NewGuid().ToString("N") + ".txt";
            var package = Path.Combine(Fixtures.OutputFolder, "Update.zip");
            WritePackage(Path.Combine(Fixtures.UpdateFolder, "Update.zip"), marker, "new");

            File.WriteAllText(Path.Combine(Fixtures.UpdateFolder, "version.txt"), "1.0.0.0");
            // The same version means no update: false and no download.
            Assert.False(UpdateController.Current.CheckUpdateNow());
            Assert.False(File.Exists(package));

            File.WriteAllText(Path.Combine(Fixtures.UpdateFolder, "version.txt"), "9.9.9.9");
            Assert.True(UpdateController.Current.CheckUpdateNow());
            // The updater runs separately, hence the wait for the marker to appear and the package
            // to be gone.
            Assert.True(Fixtures.WaitFor(() => File.Exists(Path.Combine(Fixtures.OutputFolder, marker)) && !File.Exists(package), 30));
            File.Delete(Path.Combine(Fixtures.OutputFolder, marker));
        }

        [Fact]
        public void UpdaterReplacesFilesInItsFolderAndDeletesThePackage()
        {
            var folder = Path.Combine(Path.GetTempPath(), "zenlera-updater-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The updater and its zip library are copied because the updater works on its own
            // folder.
            File.Copy(Path.Combine(Fixtures.OutputFolder, "ZenleRa.updater.exe"), Path.Combine(folder, "ZenleRa.updater.exe"));
            File.Copy(Path.Combine(Fixtures.OutputFolder, "DotNetZip.dll"), Path.Combine(folder, "DotNetZip.dll"));
            File.WriteAllText(Path.Combine(folder, "settings.txt"), "old");
            WritePackage(Path.Combine(folder, "Update.zip"), "settings.txt", "new");

            RunUpdater(folder);

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "settings.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "Update.zip")));

            // a package that fails to extract is kept
            File.WriteAllText(Path.Combine(folder, "Update.zip"), "not a zip");
            // An unreadable package leaves settings.txt as it was, and the package is kept.
            RunUpdater(folder);

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "settings.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "Update.zip")));
            Directory.Delete(folder, true);
        }

        private static void RunUpdater(string folder)
        {
            var updater = Process.Start(new ProcessStartInfo("mono", Path.Combine(folder, "ZenleRa.updater.exe")) { UseShellExecute = false });
            Assert.True(updater.WaitForExit(60000));
        }

        [Fact]
        public void RegistrationRefusedLeavesOnlyTheLicenceKey()
        {
            var settings = Path.Combine(Fixtures.OutputFolder, ClientInfoController.SETTINGS_FILE);

            // With only a key, the test expects LoadClientInfo to throw FaultException and leave
            // settings.bin holding just that key.
            Assert.ThrowsAny<FaultException>(() => Fixtures.LoadClientInfo("KEY-1234\n"));

            Assert.Equal("KEY-1234\n", File.ReadAllText(settings));
        }
    }
}
