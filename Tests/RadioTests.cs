/*
 * Runs unit communication end to end. Fixtures.StartRadio writes the units file that the modem
 * process answers from, and each test registers its units with command 4. The tests then wait for
 * the service's reports on port 22 or query it with commands 1, 7, 8 and 9. The link and the
 * Messages list last for the whole run, so each test uses its own unit ids. Rewriting
 * Fixtures.UnitsFile mid-test changes what the modem answers.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenleRa.Tests
{
    /// <summary>
    /// Unit communication through the modem stand-in; each test has units of its own.
    /// </summary>
    public class RadioTests
    {
        /// <summary>
        /// A settings payload in hex that command 8 sets and command 7 must then return.
        /// </summary>
        private const string NEW_SETTINGS = "100E0000D0073C0020037C0A281E0000000000000000000000000000000000000000000000008A777470";

        private static byte[] Hex(string hex)
        {
            // Two hex characters per byte: "0A" gives 10. A trailing odd character is dropped.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private static int Int(Tuple<int, byte[]> reply)
        {
            // The first four bytes of the reply body, as an int.
            return BitConverter.ToInt32(reply.Item2, 0);
        }

        private static bool Status(byte[] body, short status)
        {
            // The first two bytes of a message body, as a short.
            return BitConverter.ToInt16(body, 0) == status;
        }

        [Fact]
        public void PingOnDemandAnswersStrengthSilenceOrNoSuchUnit()
        {
            var link = Fixtures.StartRadio("3001 1 40\n");
            // 3002 is registered but absent from the units file, so the modem never answers it.
            link.Send(4, 0, CloudLink.TextPayload("3001,1;3002,2"));

            // 40 is the strength given for 3001 in the units file. The test expects -4 for a
            // registered unit that is silent, and -5 for an id never registered.
            Assert.Equal(40, Int(link.Send(1, 3001, null)));
            Assert.Equal(-4, Int(link.Send(1, 3002, null)));
            Assert.Equal(-5, Int(link.Send(1, 3999, null)));
        }

        [Fact]
        public void PollingReportsInRangeAndStrengthChanges()
        {
            var link = Fixtures.StartRadio("3011 1 40\n");
            link.Send(4, 0, CloudLink.TextPayload("3011,1"));

            // A type 1 message with status 1 comes first, then a type 3 message carrying the
            // strength 40.
            Assert.True(CloudLink.WaitForMessage(1, 3011, body => Status(body, 1), 30));
            Assert.True(CloudLink.WaitForMessage(3, 3011, body => Status(body, 40), 30));

            // Changing the strength to 33 must produce a new type 3 report.
            File.WriteAllText(Fixtures.UnitsFile, "3011 1 33\n");
            Assert.True(CloudLink.WaitForMessage(3, 3011, body => Status(body, 33), 30));
            // In the command 9 status line, True follows the unit id once the unit is in range.
            Assert.StartsWith("3011,True,", link.SendText(9));
        }

        [Fact]
        public void AReportThatCantBeSentDoesNotHoldUpTheNextUnits()
        {
            var link = Fixtures.StartRadio("3061 1 40\n3062 2 40\n");
            // Port 22 is closed before registering, so 3061's first report cannot be delivered.
            CloudLink.RefuseMessages(true);
            try
            {
                link.Send(4, 0, CloudLink.TextPayload("3061,1;3062,2"));

                // the second unit is still pinged while the first one's report fails
                Assert.True(Fixtures.WaitFor(() => link.SendText(9).Split('\n').Any(l => l.StartsWith("3062,") && l.Split(',')[4] == "Ping"), 30));
            }
            finally
            {
                // Reopened in finally, so a failed assert doesn't leave later tests without port
                // 22.
                CloudLink.RefuseMessages(false);
            }
            // Once the port is back, 3062's in-range report still arrives.
            Assert.True(CloudLink.WaitForMessage(1, 3062, body => Status(body, 1), 30));
        }

        [Fact]
        public void LogsAreDownloadedClearedUploadedAndDeleted()
        {
            // two logs of the same time are both kept
            var link = Fixtures.StartRadio("3031 1 40 130226 93000 130226 93000 140226 101500\n");
            // The units file line holds id, 1 and strength 40, then date and time pairs; the first
            // two pairs are identical.
            link.Send(4, 0, CloudLink.TextPayload("3031,1"));

            // Both logs dated 130226 must be uploaded as separate type 2 messages, each body
            // beginning with the date int and then the time int.
            Assert.True(Fixtures.WaitFor(() => CloudLink.Messages.Count(m => m.Item1 == 2 && m.Item2 == 3031 && BitConverter.ToInt32(m.Item3, 0) == 130226) == 2, 40));
            Assert.True(CloudLink.WaitForMessage(2, 3031, body => BitConverter.ToInt32(body, 0) == 140226 && BitConverter.ToInt32(body, 4) == 101500, 40));
            // Downloaded logs are kept under unitLogs/<id> until uploaded, so an empty folder
            // means all were sent and deleted.
            var unitDirectory = Path.Combine(Fixtures.OutputFolder, "unitLogs", "3031");
            Assert.True(Fixtures.WaitFor(() => Directory.GetFiles(unitDirectory).Length == 0, 20));

            // cleared on the unit, so the next rounds upload nothing more
            System.Threading.Thread.Sleep(12000);
            // Three type 2 messages in total means none was uploaded twice after the unit was
            // cleared.
            lock (CloudLink.Messages)
            {
                Assert.Equal(3, CloudLink.Messages.Count(m => m.Item1 == 2 && m.Item2 == 3031));
            }
        }

        [Fact]
        public void LogSettingsAreReadAndSet()
        {
            var link = Fixtures.StartRadio("3041 1 40\n");
            link.Send(4, 0, CloudLink.TextPayload("3041,1"));
            // the stand-in reads its units file again at a hello
            Assert.True(CloudLink.WaitForMessage(1, 3041, body => Status(body, 1), 30));

            // Command 7 returns the unit's 42-byte settings payload.
            var before = link.Send(7, 3041, null).Item2;
            Assert.Equal(42, before.Length);

            // The test expects 200 when the unit is in range to take the settings at once.
            Assert.Equal(200, Int(link.Send(8, 3041, Hex(NEW_SETTINGS))));
            Assert.Equal(Hex(NEW_SETTINGS), link.Send(7, 3041, null).Item2);
        }

        [Fact]
        public void OutOfRangeAfterFourMissedRoundsThenQueuedSettingsAreDelivered()
        {
            var link = Fixtures.StartRadio("3021 1 40\n");
            link.Send(4, 0, CloudLink.TextPayload("3021,1"));
            Assert.True(CloudLink.WaitForMessage(1, 3021, body => Status(body, 1), 30));

            // An empty units file leaves the unit unanswered; the 120 s wait covers the four
            // missed rounds.
            File.WriteAllText(Fixtures.UnitsFile, string.Empty);
            Assert.True(CloudLink.WaitForMessage(1, 3021, body => Status(body, 0), 120));
            // The test expects 201 while the unit is out of range, and the settings are held.
            Assert.Equal(201, Int(link.Send(8, 3021, Hex(NEW_SETTINGS))));

            File.WriteAllText(Fixtures.UnitsFile, "3021 1 40\n");
            // Waits for a type 5 message from the unit, with any body.
            Assert.True(CloudLink.WaitForMessage(5, 3021, body => true, 60));
            // Three type 1 messages for 3021 are status 1, then 0, then 1 again.
            Assert.True(CloudLink.WaitForMessage(1, 3021, body => Status(body, 1) && CloudLink.Messages.Count(m => m.Item1 == 1 && m.Item2 == 3021) == 3, 30));
            Assert.Equal(Hex(NEW_SETTINGS), link.Send(7, 3021, null).Item2);
        }
    }
}
