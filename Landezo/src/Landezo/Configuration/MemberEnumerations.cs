using System.Collections.Generic;

namespace Landezo.Configuration
{
    /// <summary>
    /// The enumerations of one member by DefineId (static ones from the spec, dynamic ones as
    /// "Enum" + ObjectId).
    /// </summary>
    public class MemberEnumerations : Dictionary<string, Enumeration>
    {
        public int MemberInstance { get; set; }
        public DeviceMemberInfo MemberInfo { get; set; }
    }
}
