/*
 * Gives the service's own names to the shared constants for the server commands it handles. Both
 * sides then use the same command ids, and a changed constant changes them here too.
 */
namespace ZenleRa.Windows.Service.Common.Services {
  using ZenleRa.Data.Model.Public;

  /// <summary>
  /// Server command ids that ServerListenController handles itself.
  /// </summary>
  public static class ApplicationMessageType {
    public const int PING_ON_DEMAND = Constants.SEND_CLIENT_SERVICE_VEHICLE_ACTION_PING;
    public const int UPDATE_DB = Constants.SEND_CLIENT_SERVICE_UPDATE_VEHICLES;
    public const int UPDATE_AUTO = Constants.SEND_CLIENT_SERVICE_UPDATE_SELF;
    public const int GET_LOG_SETTINGS = Constants.SEND_CLIENT_SERVICE_GET_UNIT_SETTINGS;
    public const int SET_LOG_SETTINGS = Constants.SEND_CLIENT_SERVICE_SET_UNIT_SETTINGS;
  }
}
