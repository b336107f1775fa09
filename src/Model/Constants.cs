/*
 * An error level, and the message reported when alarm translations cannot reach Redis.
 */
namespace Step.Model
{
    public static class Constants
    {
        public enum ERROR_LEVEL { INTERNAL }

        public const string CMS_CONNECT_SETUP_ALARM_MESSAGE = "The PLC alarm translations could not be written to Redis";
    }
}
