/*
 * Named integers 1, 2 and 3, one for each device type listed.
 */
namespace DominaCloud
{
    // deviceInfo.type values
    public static class DeviceType
    {
        public const int Domotica = 1;
        public const int Antifurto = 2;
        public const int Locale = 3;
    }
}
