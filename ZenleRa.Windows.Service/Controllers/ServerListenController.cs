/*
 * Answers requests from the listener base class by appending a reply payload to responseBytes
 * according to the message id. Each request is passed to the mobile unit or update controllers.
 * Boolean results become one byte through BitConverter, and the unit status reply is UTF-8 text.
 * Ids it does not recognise leave responseBytes unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZenleRa.Data.Model.Public;
using ZenleRa.Windows.Service.Common.Controllers;
using ZenleRa.Windows.Service.Common.Services;
using ZenleRa.Windows.Service.Model;
using ZenleRa.Windows.Service.Updater;
using System.Reflection;

namespace ZenleRa.Windows.Service.Controllers
{
	public class ServerListenController : ServerListenerControllerBase
	{
		public static ServerListenController Current
		{
			get
			{
				return current;
			}
		}

		private ServerListenController() : base() { }

		static ServerListenController()
		{
			current = new ServerListenController();
		}

		/// <summary>
		/// Reports the version of this assembly.
		/// </summary>
		protected override string GetVersion() { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }

		protected override void HandleServerMessage(List<byte> responseBytes, int messageId, byte[] payload, int unitSerialNumber)
		{
			// Looked up for every message, but only the ping reply uses it.
			MobileUnitInfo mobileUnit = MobileUnitCommunicationController.Current.GetMobileUnit(unitSerialNumber);
			switch (messageId)
			{
				case ApplicationMessageType.PING_ON_DEMAND:
					{
						responseBytes.AddRange(MobileUnitCommunicationController.Current.PingOnDemand(mobileUnit));
					}

					break;
				case ApplicationMessageType.UPDATE_DB:
					{
						// The payload starts with a 4-byte length followed by that many UTF-8
						// bytes: a length of 12 reads bytes 4 to 15 as the vehicle text.
						int payLoadOffset = 0;
						var vehiclesInfoLength = BitConverter.ToInt32(payload, payLoadOffset);
						payLoadOffset += 4;
						var vehiclesInfo = Encoding.UTF8.GetString(payload, payLoadOffset, vehiclesInfoLength);
						payLoadOffset += vehiclesInfoLength;
						responseBytes.AddRange(BitConverter.GetBytes(MobileUnitCommunicationController.Current.UpdateVehicles(vehiclesInfo)));
					}
					break;
				case ApplicationMessageType.UPDATE_AUTO:
					{
						// One byte, 1 when CheckUpdateNow found an update and began downloading
						// it.
						responseBytes.AddRange(BitConverter.GetBytes(UpdateController.Current.CheckUpdateNow()));
					}
					break;
				case ApplicationMessageType.GET_LOG_SETTINGS:
					{
						var response = MobileUnitCommunicationController.Current.GetLogSettings(unitSerialNumber);
						responseBytes.AddRange(response.Payload);
					}
					break;
				case ApplicationMessageType.SET_LOG_SETTINGS:
					{
						// The whole payload is parsed as log settings for this unit.
						var message = new MobileLogSettingsComPortMessage(payload);
						responseBytes.AddRange(BitConverter.GetBytes(MobileUnitCommunicationController.Current.SetLogSettings(unitSerialNumber, message)));
					}
					break;
				default:
					{
						// Ids outside ApplicationMessageType are checked against Constants; only
						// the unit status request produces a reply.
						switch (messageId)
						{
							case Constants.SEND_CLIENT_SERVICE_GET_UNIT_STATUS:
								responseBytes.AddRange(Encoding.UTF8.GetBytes(MobileUnitCommunicationController.Current.GetUnitsStatus()));
								break;
							default:
								break;
						}
						break;
					}
			}
		}

		/// <summary>
		/// Returns the text of mobileUnits.txt beside the executable, or No Units when the file is
		/// missing.
		/// </summary>
		private string ReadUnitStatus()
		{
			var ret = string.Empty;

			var mobileFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "mobileUnits.txt");

			if (File.Exists(mobileFile))
			{
				using (TextReader reader = new StreamReader(mobileFile))
				{
					ret = reader.ReadToEnd();
					reader.Close();
				}
			}
			else
			{
				ret = "No Units";
			}

			return ret;
		}

		private static ServerListenController current;
	}
}
