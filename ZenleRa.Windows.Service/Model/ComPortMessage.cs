/*
 * Models messages exchanged over a COM port: a base message with a type, a name and a raw byte
 * payload; a mobile variant adding a 16-bit unit id and signal strength; and a log-settings
 * variant that decodes a fixed 42-byte payload into typed, scaled settings. Each settings property
 * decodes its bytes from Payload the first time it is read and caches the result, and a setter
 * replaces the cached value without touching Payload. GetSettings reads every property back and
 * re-encodes it in the same order and width, so explicitly set values replace payload values and
 * untouched ones pass through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZenleRa.Windows.Service.Model
{
	public class ComPortMessage
	{
		public enum ComMessageType
		{
			Command,
			Mobile,
			None
		}
		ComMessageType messageType;
		public ComMessageType MessageType
		{
			get { return messageType; }
			set { messageType = value; }
		}

		string messageName;
		/// <summary>
		/// Name of the command. ie LogMessage, UpdateLogConfig
		/// </summary>
		public string MessageName
		{
			get { return messageName; }
			set { messageName = value; }
		}

		byte[] payload;
		/// <summary>
		/// To be referenced based upon the MessageName
		/// </summary>
		public byte[] Payload
		{
			get { return payload; }
			set { payload = value; }
		}
	}

	public class MobileComPortMessage : ComPortMessage
	{
		ushort mobileId;
		/// <summary>
		/// Represents the mobile unique ID
		/// </summary>
		public ushort MobileId
		{
			get { return mobileId; }
			set { mobileId = value; }
		}

		short signalStrength;
		public short SignalStrength
		{
			get { return signalStrength; }
			set { signalStrength = value; }
		}
	}

	public class MobileLogSettingsComPortMessage : MobileComPortMessage
	{
		/// <summary>
		/// Each nullable field is a cache: null means the setting has not yet been decoded from
		/// Payload or set.
		/// </summary>
		uint? maxTimeBetweenLogs; /* in seconds */
		ushort? maxDistanceBetweenLogs; /* in meters */
		ushort? stopTimeThreshold; /* in seconds */
		double? movingSpeedThreshold; /* in kmph */
		double? maxSpeedThreshold; /* in kmph */
		double? fastDecelerationThreshold; /* in kmph/sec */
		double? fastAccelerationThreshold; /* in kmph/sec */
		double? geoFenceRadius; /* in meters */
		double? geoFenceLatitude; /* in degrees */
		double? geoFenceLongitude; /* in degrees */
		double? homeBaseRadius; /* in meters */
		double? homeBaseLatitude; /* in degrees */
		double? homeBaseLongitude; /* in degrees */
		double? engineRunningVoltageThreshold; /* in volts */
		double? powerManagement1Threshold; /* in volts */
		double? powerManagement2Threshold; /* in volts */
		double? powerManagement3Threshold; /* in volts */

		/// <summary>
		/// Copies the payload into a new array, so later changes to either message's bytes leave
		/// the other alone; the settings caches start empty and fill on first read.
		/// </summary>
		public MobileLogSettingsComPortMessage(MobileComPortMessage message)
		{
			this.MessageName = message.MessageName;
			this.MessageType = message.MessageType;
			this.MobileId = message.MobileId;

			this.Payload = new byte[message.Payload.Length];
			message.Payload.CopyTo(this.Payload, 0);
		}

		/// <summary>
		/// Keeps the caller's array itself, so changes made to it before a property is first read
		/// show up in the decoded value.
		/// </summary>
		public MobileLogSettingsComPortMessage(byte[] payload)
		{
			this.Payload = payload;
		}
		/// <summary>
		/// Returns in seconds
		/// </summary>
		public uint MaxTimeBetweenLogs
		{
			get
			{
				if (!maxTimeBetweenLogs.HasValue)
				{
					// Bytes 0-3, read in machine byte order (little-endian on Windows); Payload
					// must hold at least 42 bytes for every property to decode.
					this.maxTimeBetweenLogs = BitConverter.ToUInt32(this.Payload, 0);
				}
				return this.maxTimeBetweenLogs.Value;
			}
			set
			{
				this.maxTimeBetweenLogs = value;
			}
		}
		/// <summary>
		/// Returns in Meters
		/// </summary>
		public ushort MaxDistanceBetweenLogs
		{
			get
			{
				if (!maxDistanceBetweenLogs.HasValue)
				{
					// Bytes 4-5, an unsigned 16-bit count.
					this.maxDistanceBetweenLogs = BitConverter.ToUInt16(this.Payload, 4);
				}
				return this.maxDistanceBetweenLogs.Value;
			}
			set
			{
				this.maxDistanceBetweenLogs = value;
			}
		}
		/// <summary>
		/// Returns in seconds
		/// </summary>
		public ushort StopTimeThreshold
		{
			get
			{
				if (!stopTimeThreshold.HasValue)
				{
					// Bytes 6-7.
					this.stopTimeThreshold = BitConverter.ToUInt16(this.Payload, 6);
				}
				return this.stopTimeThreshold.Value;
			}
			set
			{
				this.stopTimeThreshold = value;
			}
		}
		/// <summary>
		/// Returns in KMPH
		/// </summary>
		public double MovingSpeedThreshold
		{
			get
			{
				if (!movingSpeedThreshold.HasValue)
				{
					// Bytes 8-9 hold hundredths of a km/h: raw 1250 decodes to 12.5.
					this.movingSpeedThreshold = BitConverter.ToUInt16(this.Payload, 8);
					this.movingSpeedThreshold = this.movingSpeedThreshold / 100;
				}
				return this.movingSpeedThreshold.Value;
			}
			set
			{
				this.movingSpeedThreshold = value;
			}
		}
		/// <summary>
		/// Returns in KMPH
		/// </summary>
		public double MaxSpeedThreshold
		{
			get
			{
				if (!maxSpeedThreshold.HasValue)
				{
					// Bytes 10-11 hold tenths: raw 1200 decodes to 120.0 km/h.
					this.maxSpeedThreshold = BitConverter.ToUInt16(this.Payload, 10);
					this.maxSpeedThreshold = this.maxSpeedThreshold / 10;
				}
				return this.maxSpeedThreshold.Value;
			}
			set
			{
				this.maxSpeedThreshold = value;
			}
		}
		/// <summary>
		/// Returns in KMPH/sec
		/// </summary>
		public double FastDecelerationThreshold
		{
			get
			{
				if (!fastDecelerationThreshold.HasValue)
				{
					// The single byte at offset 12 is padded with a zero high byte so ToUInt16
					// reads it as 0-255 on a little-endian machine; it holds tenths, so raw 35
					// gives 3.5.
					byte[] values = { this.Payload[12], 0 };
					this.fastDecelerationThreshold = BitConverter.ToUInt16(values, 0);
					this.fastDecelerationThreshold = this.fastDecelerationThreshold / 10;
				}
				return this.fastDecelerationThreshold.Value;
			}
			set
			{
				this.fastDecelerationThreshold = value;
			}
		}
		/// <summary>
		/// Returns in KMPH/sec
		/// </summary>
		public double FastAccelerationThreshold
		{
			get
			{
				if (!fastAccelerationThreshold.HasValue)
				{
					// Offset 13, the same one-byte tenths encoding as the deceleration threshold.
					byte[] values = { this.Payload[13], 0 };
					this.fastAccelerationThreshold = BitConverter.ToUInt16(values, 0);
					this.fastAccelerationThreshold = this.fastAccelerationThreshold / 10;
				}
				return this.fastAccelerationThreshold.Value;
			}
			set { this.fastAccelerationThreshold = value; }
		}
		/// <summary>
		/// Returns in Meters
		/// </summary>
		public double GeoFenceRadius
		{
			get
			{
				if (!geoFenceRadius.HasValue)
				{
					// Bytes 14-17 hold hundredths of a meter: raw 50000 gives 500.0 m.
					this.geoFenceRadius = BitConverter.ToUInt32(this.Payload, 14);
					this.geoFenceRadius = this.geoFenceRadius / 100;
				}
				return this.geoFenceRadius.Value;
			}
			set
			{
				this.geoFenceRadius = value;
			}
		}
		/// <summary>
		/// Returns in Degrees
		/// </summary>
		public double GeoFenceLatitude
		{
			get
			{
				if (!geoFenceLatitude.HasValue)
				{
					// Bytes 18-21 are fixed point with 24 fractional bits: raw 754974720 is 45 ×
					// 2^24, giving 45.0 degrees.
					this.geoFenceLatitude = BitConverter.ToUInt32(this.Payload, 18);
					this.geoFenceLatitude = this.geoFenceLatitude / Math.Pow(2, 24);
				}
				return this.geoFenceLatitude.Value;
			}
			set
			{
				this.geoFenceLatitude = value;
			}
		}
		/// <summary>
		/// Returns in Degrees
		/// </summary>
		public double GeoFenceLongitude
		{
			get
			{
				if (!geoFenceLongitude.HasValue)
				{
					// Bytes 22-25 use 23 fractional bits rather than 24, so the same raw 754974720
					// gives 90.0 degrees here.
					this.geoFenceLongitude = BitConverter.ToUInt32(this.Payload, 22);
					this.geoFenceLongitude = this.geoFenceLongitude / Math.Pow(2, 23);
				}
				return this.geoFenceLongitude.Value;
			}
			set
			{
				this.geoFenceLongitude = value;
			}
		}
		/// <summary>
		/// Returns in Meters
		/// </summary>
		public double HomeBaseRadius
		{
			get
			{
				if (!homeBaseRadius.HasValue)
				{
					// Bytes 26-29, the same hundredths-of-a-meter encoding as GeoFenceRadius.
					this.homeBaseRadius = BitConverter.ToUInt32(this.Payload, 26);
					this.homeBaseRadius = this.homeBaseRadius / 100;
				}
				return this.homeBaseRadius.Value;
			}
			set
			{
				this.homeBaseRadius = value;
			}
		}
		/// <summary>
		/// Returns in Degrees
		/// </summary>
		public double HomeBaseLatitude
		{
			get
			{
				if (!homeBaseLatitude.HasValue)
				{
					// Bytes 30-33, the same 24-fractional-bit encoding as GeoFenceLatitude.
					this.homeBaseLatitude = BitConverter.ToUInt32(this.Payload, 30);
					this.homeBaseLatitude = this.homeBaseLatitude / Math.Pow(2, 24);
				}
				return this.homeBaseLatitude.Value;
			}
			set
			{
				this.homeBaseLatitude = value;
			}
		}
		/// <summary>
		/// Returns in Degrees
		/// </summary>
		public double HomeBaseLongitude
		{
			get
			{
				if (!homeBaseLongitude.HasValue)
				{
					// Bytes 34-37, the same 23-fractional-bit encoding as GeoFenceLongitude.
					this.homeBaseLongitude = BitConverter.ToUInt32(this.Payload, 34);
					this.homeBaseLongitude = this.homeBaseLongitude / Math.Pow(2, 23);
				}
				return this.homeBaseLongitude.Value;
			}
			set
			{
				this.homeBaseLongitude = value;
			}
		}
		/// <summary>
		/// Returns in Volts
		/// </summary>
		public double EngineRunningVoltageThreshold
		{
			get
			{
				if (!engineRunningVoltageThreshold.HasValue)
				{
					// Offset 38, one byte in tenths of a volt: raw 132 gives 13.2 V.
					byte[] values = { this.Payload[38], 0 };
					this.engineRunningVoltageThreshold = BitConverter.ToUInt16(values, 0);
					this.engineRunningVoltageThreshold = this.engineRunningVoltageThreshold / 10;
				}
				return this.engineRunningVoltageThreshold.Value;
			}
			set
			{
				this.engineRunningVoltageThreshold = value;
			}
		}
		/// <summary>
		/// Returns in Volts
		/// </summary>
		public double PowerManagement1Threshold
		{
			get
			{
				if (!powerManagement1Threshold.HasValue)
				{
					// Offsets 39, 40 and 41 hold the three power-management thresholds, each one
					// byte in tenths of a volt.
					byte[] values = { this.Payload[39], 0 };
					this.powerManagement1Threshold = BitConverter.ToUInt16(values, 0);
					this.powerManagement1Threshold = this.powerManagement1Threshold / 10;
				}
				return this.powerManagement1Threshold.Value;
			}
			set
			{
				this.powerManagement1Threshold = value;
			}
		}
		/// <summary>
		/// Returns in Volts
		/// </summary>
		public double PowerManagement2Threshold
		{
			get
			{
				if (!powerManagement2Threshold.HasValue)
				{
					// Offset 40.
					byte[] values = { this.Payload[40], 0 };
					this.powerManagement2Threshold = BitConverter.ToUInt16(values, 0);
					this.powerManagement2Threshold = this.powerManagement2Threshold / 10;
				}
				return this.powerManagement2Threshold.Value;
			}
			set
			{
				this.powerManagement2Threshold = value;
			}
		}
		/// <summary>
		/// Returns in Volts
		/// </summary>
		public double PowerManagement3Threshold
		{
			get
			{
				if (!powerManagement3Threshold.HasValue)
				{
					// Offset 41, the last byte of the 42-byte layout.
					byte[] values = { this.Payload[41], 0 };
					this.powerManagement3Threshold = BitConverter.ToUInt16(values, 0);
					this.powerManagement3Threshold = this.powerManagement3Threshold / 10;
				}
				return this.powerManagement3Threshold.Value;
			}
			set
			{
				this.powerManagement3Threshold = value;
			}
		}

		/// <summary>
		/// Builds the settings block in the layout the getters decode: 4+2+2+2+2+1+1 bytes, then
		/// six 4-byte values, then four single bytes. Reading through the properties decodes any
		/// value not set explicitly, so Payload must be long enough even when only some settings
		/// changed. Scaled values are rounded before the cast, so an unchanged 12.5 becomes 1250
		/// again, while coordinates are cast without rounding and so lose any fraction below one
		/// step by truncation.
		/// </summary>
		public byte[] GetSettings()
		{
			List<byte> controlData = new List<byte>();
			//Update MaxTimeBetweenLogs
			controlData.AddRange(BitConverter.GetBytes(this.MaxTimeBetweenLogs));
			//Update MaxDistanceBetweenLogs
			controlData.AddRange(BitConverter.GetBytes(this.MaxDistanceBetweenLogs));
			//Update StopTimeThreshold
			controlData.AddRange(BitConverter.GetBytes(this.StopTimeThreshold));
			//Update MovingSpeedThreshold
			controlData.AddRange(BitConverter.GetBytes((ushort)Math.Round(this.MovingSpeedThreshold * 100)));
			//Update MaxSpeedThreshold
			controlData.AddRange(BitConverter.GetBytes((ushort)Math.Round(this.MaxSpeedThreshold * 10)));
			//Update FastDecelerationThreshold
			byte[] temp = BitConverter.GetBytes((ushort)Math.Round(this.FastDecelerationThreshold * 10));
			// Only temp[0], the low byte on a little-endian machine, is kept for the one-byte
			// field at offset 12, so a scaled value above 255 keeps just its lowest eight bits:
			// 25.6 becomes 256 and is written as 0.
			controlData.Add(temp[0]);
			//Update FastAccelerationThreshold
			temp = BitConverter.GetBytes((ushort)Math.Round(this.FastAccelerationThreshold * 10));
			// Offset 13, the same one-byte truncation as the deceleration threshold.
			controlData.Add(temp[0]);
			//Update GeoFenceRadius
			controlData.AddRange(BitConverter.GetBytes((uint)Math.Round(this.GeoFenceRadius * 100)));
			//Update GeoFenceLatitude
			controlData.AddRange(BitConverter.GetBytes((uint)(this.GeoFenceLatitude * Math.Pow(2, 24))));
			//Update GeoFenceLongitude
			controlData.AddRange(BitConverter.GetBytes((uint)(this.GeoFenceLongitude * Math.Pow(2, 23))));
			//Update HomeBaseRadius
			controlData.AddRange(BitConverter.GetBytes((uint)Math.Round(this.HomeBaseRadius * 100)));
			//Update HomeBaseLatitude
			controlData.AddRange(BitConverter.GetBytes((uint)(this.HomeBaseLatitude * Math.Pow(2, 24))));
			//Update HomeBaseLongitude
			controlData.AddRange(BitConverter.GetBytes((uint)(this.HomeBaseLongitude * Math.Pow(2, 23))));
			//Update EngineRunningVoltageThreshold
			temp = BitConverter.GetBytes((ushort)Math.Round(this.EngineRunningVoltageThreshold * 10));
			// The four voltages are written as one low byte each, filling offsets 38-41.
			controlData.Add(temp[0]);
			//Update PowerManagement1Threshold
			temp = BitConverter.GetBytes((ushort)Math.Round(this.PowerManagement1Threshold * 10));
			controlData.Add(temp[0]);
			//Update PowerManagement2Threshold
			temp = BitConverter.GetBytes((ushort)Math.Round(this.PowerManagement2Threshold * 10));
			controlData.Add(temp[0]);
			//Update PowerManagement3Threshold
			temp = BitConverter.GetBytes((ushort)Math.Round(this.PowerManagement3Threshold * 10));
			controlData.Add(temp[0]);
			// The result has the 42-byte length the getters expect, so it can serve as the payload
			// of a new MobileLogSettingsComPortMessage.
			return controlData.ToArray();
		}
	}
}
