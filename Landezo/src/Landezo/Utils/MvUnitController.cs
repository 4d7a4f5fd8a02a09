namespace Landezo.Utils
{
    public static class MvUnitController
    {
        /// <summary>
        /// Size of the pH user buffer table: 5 buffer sets, each a nominal value (row 0) and its
        /// values at 20 temperatures.
        /// </summary>
        public static class MvUnit
        {
            public const int BufferSetsCount = 5;
            public const int TemperaturesCount = 20;
        }
    }
}
