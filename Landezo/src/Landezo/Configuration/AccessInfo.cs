/*
 * Holds one access-menu entry: object id, class, that class's marker parameter id, bit number and
 * visibility string.
 */
namespace Landezo.Configuration
{
    public class AccessInfo
    {
        public string ObjectId { get; set; }
        public string Class { get; set; }
        public string ClassPmvId { get; set; }
        public uint Bit { get; set; }
        public string IsVisibleString { get; set; }
    }
}
