namespace Landezo.Devices
{
    public static class DeviceConstants
    {
        public static class LoggerType
        {
            /// <summary>The logger filter value for entries of every measurement type.</summary>
            public const int ALL = 65535;
        }
    }
}
