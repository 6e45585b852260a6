/*
 * Checks how the service answers server commands over the shared CloudLink: the header and ping,
 * reading and deleting error.txt (2, 3), toggling debug (6), updating vehicles (4), unit status
 * (9), update self (5), and an unknown id.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenleRa.Windows.Service.Common.Controllers;

namespace ZenleRa.Tests
{
    public class ServerLinkTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, but Connect returns the one static link each
        /// time.
        /// </summary>
        private readonly CloudLink link = CloudLink.Connect();
        private readonly string errorFile = Path.Combine(Fixtures.OutputFolder, "error.txt");

        [Fact]
        public void LinkSendsItsHeaderAndAnswersAPingWithTheVersion()
        {
            Assert.Equal(7, this.link.ClientId);
            Assert.Equal("secret-7", this.link.Secret);
            Assert.Equal("1.0.0.0", this.link.Version);
            Assert.Equal("1.0.0.0", this.link.Ping());
        }

        [Fact]
        public void ReadErrorsReturnsTheFileOrNoErrors()
        {
            File.WriteAllText(this.errorFile, "line one\n");
            // The file's text comes back as it is; once the file is gone, the reply is "No
            // Errors".
            Assert.Equal("line one\n", this.link.SendText(2));

            File.Delete(this.errorFile);
            Assert.Equal("No Errors", this.link.SendText(2));

            // a command that comes in two parts more than a second apart is read whole
            Assert.Equal("No Errors", System.Text.Encoding.UTF8.GetString(this.link.Send(2, 0, null, 1500).Item2));
        }

        [Fact]
        public void DeleteErrorsRemovesTheFile()
        {
            File.WriteAllText(this.errorFile, "old\n");

            // The test expects status 200, a true body, and the file removed.
            var reply = this.link.Send(3, 0, null);

            Assert.Equal(200, reply.Item1);
            Assert.True(BitConverter.ToBoolean(reply.Item2, 0));
            Assert.False(File.Exists(this.errorFile));
        }

        [Fact]
        public void ToggleDebugSwitchesDebugModeEachTime()
        {
            // The state is read from the singleton in this process. Toggling twice restores it for
            // later tests.
            bool before = ClientInfoController.Current.IsDebugMode;

            Assert.True(BitConverter.ToBoolean(this.link.Send(6, 0, null).Item2, 0));
            Assert.Equal(!before, ClientInfoController.Current.IsDebugMode);

            this.link.Send(6, 0, null);
            Assert.Equal(before, ClientInfoController.Current.IsDebugMode);
        }

        [Fact]
        public void UpdateVehiclesKeepsTheUnitsBeforeAMalformedEntry()
        {
            // "1003,x" is malformed, so the reply is false. The units saved before it stay in
            // mobileUnits.txt as tab-separated id and value.
            var reply = this.link.Send(4, 0, CloudLink.TextPayload("1001,16;1002,17;1003,x;1004,18"));

            Assert.False(BitConverter.ToBoolean(reply.Item2, 0));
            var lines = File.ReadAllLines(Path.Combine(Fixtures.OutputFolder, "mobileUnits.txt"));
            Assert.Equal(new[] { "1001", "1002" }, lines.Select(l => l.Split('\t')[0]));
            Assert.Equal("17", lines[1].Split('\t')[1]);
        }

        [Fact]
        public void UnitStatusHasOneLinePerUnit()
        {
            this.link.Send(4, 0, CloudLink.TextPayload("2001,5;2002,6"));

            // Lines here end in CRLF, one per registered unit in order. False follows each id
            // because neither unit has been reached.
            var lines = this.link.SendText(9).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal(2, lines.Length);
            Assert.StartsWith("2001,False,", lines[0]);
            Assert.StartsWith("2002,False,", lines[1]);
        }

        [Fact]
        public void UpdateSelfChecksTheUpdateServer()
        {
            Fixtures.StartUpdateServer();
            File.WriteAllText(Path.Combine(Fixtures.UpdateFolder, "version.txt"), "1.0.0.0");

            var reply = this.link.Send(5, 0, null);

            Assert.Equal(200, reply.Item1);
            Assert.False(BitConverter.ToBoolean(reply.Item2, 0));
            Assert.False(File.Exists(Path.Combine(Fixtures.OutputFolder, "Update.zip")));
        }

        [Fact]
        public void UnknownCommandIsAnsweredWithStatusOnly()
        {
            // The reply length is 4: a status with no body.
            var reply = this.link.Send(42, 0, null);

            Assert.Equal(200, reply.Item1);
            Assert.Empty(reply.Item2);
        }
    }
}
