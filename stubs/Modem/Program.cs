// Stand-in for the radio modem and the tracking units behind it, which can't be had here.
// socat links its standard input and output to a pseudo-terminal named as a serial port:
//   socat PTY,link=/dev/ttyUSB0,raw,echo=0 EXEC:"mono Modem.exe units.txt"
// It answers "+++" and AT commands like the modem, and "~~" frames like the selected unit.
// units.txt has a line per unit: serial, network id, signal strength, then its logs as
// date (ddmmyy) and time (hhmmss) pairs. It is read again at each hello, for which units
// are present and their strength; a unit's logs are taken when it first appears.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Modem
{
    public class Unit
    {
        public int Serial;
        public int NetworkId;
        public int SignalStrength;
        public bool Present;
        public List<int[]> Logs = new List<int[]>();
        public int NextLog;
        public byte[] Settings = DefaultSettings();

        private static byte[] DefaultSettings()
        {
            var settings = new List<byte>();
            settings.AddRange(BitConverter.GetBytes(600u));
            settings.AddRange(BitConverter.GetBytes((ushort)1000));
            settings.AddRange(BitConverter.GetBytes((ushort)300));
            settings.AddRange(BitConverter.GetBytes((ushort)500));
            settings.AddRange(BitConverter.GetBytes((ushort)1200));
            settings.AddRange(new byte[] { 30, 25 });
            settings.AddRange(new byte[24]);
            settings.AddRange(new byte[] { 138, 119, 116, 112 });
            return settings.ToArray();
        }
    }

    public static class Program
    {
        private static readonly Dictionary<int, Unit> units = new Dictionary<int, Unit>();
        private static readonly Stream output = Console.OpenStandardOutput();
        private static string unitsFile;
        private static bool commandMode;
        private static int selectedSerial = -1;
        private static int selectedNetwork = -1;

        public static void Main(string[] args)
        {
            unitsFile = args[0];
            ReadUnits();
            var input = Console.OpenStandardInput();
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            int read;
            while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.AddRange(chunk.Take(read));
                while (Handle(buffer))
                {
                }
            }
        }

        // Takes one whole request from the front of the buffer; false when more bytes are needed.
        private static bool Handle(List<byte> buffer)
        {
            string text = Encoding.ASCII.GetString(buffer.ToArray());
            if (text.StartsWith("+++"))
            {
                buffer.RemoveRange(0, 3);
                commandMode = true;
                Write("OK\r");
                return true;
            }
            if (commandMode)
            {
                int end = text.IndexOf('\r');
                if (end < 0)
                {
                    return false;
                }
                buffer.RemoveRange(0, end + 1);
                RunCommands(text.Substring(0, end));
                return true;
            }
            if (buffer.Count >= 8 && text.StartsWith("~~"))
            {
                int length = 8 + buffer[7];
                if (buffer.Count < length)
                {
                    return false;
                }
                var payload = buffer.Skip(8).Take(buffer[7]).ToArray();
                string name = text.Substring(2, 3);
                buffer.RemoveRange(0, length);
                Answer(name, payload);
                return true;
            }
            if (buffer.Count > 0 && buffer[0] != '~' && buffer[0] != '+')
            {
                buffer.RemoveAt(0);
                return true;
            }
            return false;
        }

        // "ATDT 3E9, HP 10, CN": each command in turn, then one OK; "ATRS, CN" is answered with the strength alone.
        private static void RunCommands(string line)
        {
            Console.Error.WriteLine("modem: " + line);
            var reply = new StringBuilder();
            foreach (var part in line.Trim().Substring(line.Trim().StartsWith("AT") ? 2 : 0).Split(','))
            {
                string command = part.Trim();
                if (command.Length < 2)
                {
                    continue;
                }
                string name = command.Substring(0, 2).ToUpperInvariant();
                string value = command.Substring(2).Trim();
                if (name == "DT")
                {
                    selectedSerial = Convert.ToInt32(value, 16);
                }
                else if (name == "HP")
                {
                    selectedNetwork = Convert.ToInt32(value, 16);
                }
                else if (name == "CN")
                {
                    commandMode = false;
                }
                else if (name == "RS" && value.Length == 0)
                {
                    var unit = Selected();
                    reply.Append((unit != null ? unit.SignalStrength : 0).ToString("X") + "\r");
                }
            }
            Write(reply.Length > 0 ? reply.ToString() : "OK\r");
        }

        private static void Answer(string name, byte[] payload)
        {
            if (name == "BHO")
            {
                ReadUnits();
            }
            var unit = Selected();
            Console.Error.WriteLine("unit {0}: {1}{2}", selectedSerial, name, unit == null ? " (no answer)" : string.Empty);
            if (unit == null)
            {
                return;
            }
            switch (name)
            {
                case "BHO":
                    unit.NextLog = 0;
                    Send(unit, "MAH", new byte[0]);
                    break;
                case "BRL":
                    if (unit.NextLog < unit.Logs.Count)
                    {
                        var log = unit.Logs[unit.NextLog++];
                        Send(unit, "MDL", BitConverter.GetBytes(log[0]).Concat(BitConverter.GetBytes(log[1])).ToArray());
                    }
                    else
                    {
                        unit.NextLog = 0;
                        Send(unit, "MDC", new byte[0]);
                    }
                    break;
                case "BCL":
                    unit.Logs.Clear();
                    unit.NextLog = 0;
                    Send(unit, "MAC", new byte[0]);
                    break;
                case "BRS":
                    Send(unit, "MDS", unit.Settings);
                    break;
                case "BSS":
                    unit.Settings = payload;
                    Send(unit, "MAS", new byte[0]);
                    break;
            }
        }

        private static Unit Selected()
        {
            Unit unit;
            if (units.TryGetValue(selectedSerial, out unit) && unit.Present && unit.NetworkId == selectedNetwork)
            {
                return unit;
            }
            return null;
        }

        private static void ReadUnits()
        {
            foreach (var unit in units.Values)
            {
                unit.Present = false;
            }
            foreach (var line in File.ReadAllLines(unitsFile))
            {
                var fields = line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3 || fields[0].StartsWith("#"))
                {
                    continue;
                }
                int serial = int.Parse(fields[0]);
                Unit unit;
                if (!units.TryGetValue(serial, out unit))
                {
                    unit = new Unit { Serial = serial };
                    for (int i = 3; i + 1 < fields.Length; i += 2)
                    {
                        unit.Logs.Add(new[] { int.Parse(fields[i]), int.Parse(fields[i + 1]) });
                    }
                    units[serial] = unit;
                }
                unit.NetworkId = int.Parse(fields[1]);
                unit.SignalStrength = int.Parse(fields[2]);
                unit.Present = true;
            }
        }

        // "~~", the name, the unit id as 2 bytes, the payload length and the payload.
        private static void Send(Unit unit, string name, byte[] payload)
        {
            var frame = new List<byte>(Encoding.ASCII.GetBytes("~~" + name));
            frame.AddRange(BitConverter.GetBytes((ushort)unit.Serial));
            frame.Add((byte)payload.Length);
            frame.AddRange(payload);
            output.Write(frame.ToArray(), 0, frame.Count);
            output.Flush();
        }

        private static void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
