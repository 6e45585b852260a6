/*
 * Checks the model classes on fixed bytes, with no service running.
 * MobileLogSettingsComPortMessage must decode each field of the 42-byte unit payload with its
 * scale, and re-encode it unchanged. MobileLogComPortMessage must read its date the same way under
 * any culture, and ArchiveDataComparer must treat equal records as one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZenleRa.Windows.Service.Model;

namespace ZenleRa.Tests
{
    public class ModelTests
    {
        // 42 bytes as a unit sends them: each field at its offset, little-endian.
        internal static byte[] SettingsPayload()
        {
            // Offsets: uint 0, ushorts at 4, 6, 8 and 10, bytes at 12 and 13, uints at 14, 18, 22,
            // 26, 30 and 34, then four bytes from 38, for 42 in total.
            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(3600u));        // max time between logs, s
            bytes.AddRange(BitConverter.GetBytes((ushort)500));  // max distance, m
            bytes.AddRange(BitConverter.GetBytes((ushort)120));  // stop time, s
            bytes.AddRange(BitConverter.GetBytes((ushort)29));   // moving speed, 0.01 km/h
            bytes.AddRange(BitConverter.GetBytes((ushort)1203)); // max speed, 0.1 km/h
            bytes.Add(57);                                       // fast deceleration, 0.1
            bytes.Add(33);                                       // fast acceleration, 0.1
            bytes.AddRange(BitConverter.GetBytes(50007u));       // geofence radius, cm
            // 0x20000000 is 2^29, and 2^29 × 2^-24 gives the 32.0 degrees asserted below.
            bytes.AddRange(BitConverter.GetBytes(0x20000000u));  // geofence latitude, 2^-24 degrees
            // 0x40000000 is 2^30, and 2^30 × 2^-23 gives 128.0 degrees.
            bytes.AddRange(BitConverter.GetBytes(0x40000000u));  // geofence longitude, 2^-23 degrees
            bytes.AddRange(BitConverter.GetBytes(12345u));       // home radius, cm
            bytes.AddRange(BitConverter.GetBytes(0x1A2B3C4Du));  // home latitude
            bytes.AddRange(BitConverter.GetBytes(0x0F0E0D0Cu));  // home longitude
            // Only the first (138 → 13.8 V) and last (113 → 11.3 V) are asserted.
            bytes.AddRange(new byte[] { 138, 119, 121, 113 });   // volts, 0.1
            return bytes.ToArray();
        }

        [Fact]
        public void LogSettingsDecodeEachFieldWithItsScale()
        {
            var settings = new MobileLogSettingsComPortMessage(SettingsPayload());

            Assert.Equal(3600u, settings.MaxTimeBetweenLogs);
            Assert.Equal(500, settings.MaxDistanceBetweenLogs);
            Assert.Equal(120, settings.StopTimeThreshold);
            // 29 × 0.01 = 0.29. Comparing to 6 digits allows for scaled doubles not being exact.
            Assert.Equal(0.29, settings.MovingSpeedThreshold, 6);
            // 1203 × 0.1 = 120.3, and 50007 cm below becomes 500.07.
            Assert.Equal(120.3, settings.MaxSpeedThreshold, 6);
            Assert.Equal(5.7, settings.FastDecelerationThreshold, 6);
            Assert.Equal(3.3, settings.FastAccelerationThreshold, 6);
            Assert.Equal(500.07, settings.GeoFenceRadius, 6);
            Assert.Equal(32.0, settings.GeoFenceLatitude, 6);
            Assert.Equal(128.0, settings.GeoFenceLongitude, 6);
            Assert.Equal(13.8, settings.EngineRunningVoltageThreshold, 6);
            Assert.Equal(11.3, settings.PowerManagement3Threshold, 6);
        }

        [Fact]
        public void LogSettingsReEncodeUnchangedAndShowEditsOnlyThere()
        {
            var payload = SettingsPayload();
            var settings = new MobileLogSettingsComPortMessage(payload);

            // An unedited object must give back the exact input bytes, so no field is lost or
            // rounded on the way through.
            Assert.Equal(payload, settings.GetSettings());

            settings.MaxSpeedThreshold = 80.5;
            settings.FastAccelerationThreshold = 30.0;
            var edited = settings.GetSettings();

            // 80.5 / 0.1 = 805, written back at offset 10.
            Assert.Equal(805, BitConverter.ToUInt16(edited, 10));
            // one byte: 300 wraps to 44
            Assert.Equal(44, edited[13]);
            // Payload still holds the bytes received; edits show only in GetSettings.
            Assert.Equal(SettingsPayload(), settings.Payload);
        }

        [Fact]
        public void LogDateReadsPaddedDayMonthYearAndTime()
        {
            var payload = new List<byte>();
            // 30226 must be read as the six digits 030226: day 03, month 02, year 26. Likewise
            // 90507 is 09:05:07.
            payload.AddRange(BitConverter.GetBytes(30226));  // 03/02/26
            payload.AddRange(BitConverter.GetBytes(90507));  // 09:05:07
            var message = new MobileLogComPortMessage(new MobileComPortMessage { Payload = payload.ToArray() });

            Assert.Equal(new DateTime(2026, 2, 3, 9, 5, 7), message.LogDate);

            // the same on a machine whose dates put the day first
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under en-GB, 130226 must still give 13 February; day 13 cannot be a month, so a
            // culture-dependent parse would not give this date.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
            try
            {
                // Only the first 4 bytes, the date, are replaced; the time stays.
                payload.RemoveRange(0, 4);
                payload.InsertRange(0, BitConverter.GetBytes(130226));
                message = new MobileLogComPortMessage(new MobileComPortMessage { Payload = payload.ToArray() });
                Assert.Equal(new DateTime(2026, 2, 13, 9, 5, 7), message.LogDate);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ArchiveDataComparerTreatsEqualFieldsAsOneRecord()
        {
            var time = new DateTime(2026, 5, 1, 8, 0, 0);
            var records = new[]
            {
                new ArchiveData { Time = time, Reason = 2, Sensor1 = true },
                new ArchiveData { Time = time, Reason = 2, Sensor1 = true },
                new ArchiveData { Time = time, Reason = 2, Sensor5 = true },
            };

            // The first two records match in every field and count once; the third differs in
            // Sensor5, so the result is 2.
            Assert.Equal(2, records.Distinct(new ArchiveDataComparer()).Count());
        }
    }
}
