namespace WindowsService
{
    /// <summary>
    /// Process-wide settings. Service.ReadSettings fills them from Settings.ini; until then both
    /// log flags are off and the update interval is one hour.
    /// </summary>
    public static class Consts
    {
        public static bool bLog = false;
        public static bool bLogErrors = false;

        /// <summary>
        /// Seconds between scheduled checks after the first one. The timer multiplies it by 1000.
        /// </summary>
        public static int iUpdateIntervalSeconds = 3600;
    }
}
