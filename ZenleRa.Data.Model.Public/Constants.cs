/*
 * Integer codes shared across the program: command codes sent to the client service, message type
 * codes, listener port numbers, ping error codes and client response codes. Being const, their
 * values are fixed into any code that uses them when it is built.
 */
namespace ZenleRa.Data.Model.Public
{
    public class Constants
    {
        //here we will define all the constants used here
        public const int SEND_CLIENT_SERVICE_VEHICLE_ACTION_PING = 1;
        public const int SEND_CLIENT_SERVICE_GET_ERROR_LOGS = 2;
        public const int SEND_CLIENT_SERVICE_DELETE_ERROR_LOGS = 3;
        public const int SEND_CLIENT_SERVICE_UPDATE_VEHICLES = 4;
        public const int SEND_CLIENT_SERVICE_UPDATE_SELF = 5;
        public const int SEND_CLIENT_SERVICE_TOGGLE_DEBUG = 6;
        public const int SEND_CLIENT_SERVICE_GET_UNIT_SETTINGS = 7;
        public const int SEND_CLIENT_SERVICE_SET_UNIT_SETTINGS = 8;
        public const int SEND_CLIENT_SERVICE_GET_UNIT_STATUS = 9;
        public const int MESSAGE_TYPE_VEHICLE_STATUS_CHANGED = 1;
        public const int MESSAGE_TYPE_VEHICLE_LOGS = 2;
        public const int MESSAGE_TYPE_VEHICLE_SIGNAL_STRENGTH = 3;
        public const int MESSAGE_TYPE_DATABASE_UPLOAD = 4;
        public const int MESSAGE_TYPE_VEHICLE_SETTINGS_CHANGE_CONFIRM = 5;

        public const int PASSIVE_UNIT_UP_DATA_LISTENER_PORT = 20;
        public const int PASSIVE_UNIT_UP_DATA_LISTENER_PORT_22 = 22;
        public const int PASSIVE_UNIT_DOWN_DATA_LISTENER_PORT = 443;
        public const int WEB_COMMUNICATION_LISTENER_PORT = 3303; 

        /// <summary>
        /// Ping error codes are all negative, which keeps them apart from every positive code here.
        /// </summary>
        public const int PING_ERROR_CODE_SERVER_NOT_RESPONDING = -1;
        public const int PING_ERROR_CODE_CLIENT_NOT_RESPONDING = -2;            
        public const int PING_ERROR_CODE_BASE_STATION_NOT_RESPONDING = -3;
        public const int PING_ERROR_CODE_UNIT_NOT_RESPONDING = -4;
        public const int PING_ERROR_CODE_NO_SUCH_UNIT = -5;
        public const int PING_ERROR_CODE_CAN_NOT_LOCK = -6;

        /// <summary>
        /// Response codes run 200 to 202, outside the ranges of the other code sets.
        /// </summary>
        public const int CLIENT_RESPONSE_OK = 200;
        public const int CLIENT_RESPONSE_QUEUED = 201;
        public const int CLIENT_RESPONSE_FAILED = 202;
        //end of all constants

    }
}
