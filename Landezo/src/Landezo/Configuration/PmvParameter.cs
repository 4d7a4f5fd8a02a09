namespace Landezo.Configuration
{
    /// <summary>
    /// One parameter definition of a PMV class, as DeviceParameters.AddPmvClass reads it.
    /// </summary>
    public class PmvParameter
    {
        public string Default { get; set; }
        public string RawType { get; set; }
        public string Flags { get; set; }
        public bool IsBanked { get; set; }
    }
}
