namespace Landezo.Configuration
{
    /// <summary>
    /// Imported with "using static" by PTypeConverter, which uses none of its members.
    /// </summary>
    public static class PModbusItem
    {
    }
}
