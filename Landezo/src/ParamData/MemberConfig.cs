/*
 * Three member configuration values, with NONE pinned to zero, followed by AB and A.
 */
namespace ParamData
{
    public enum MemberConfig
    {
        NONE = 0,
        AB,
        A
    }
}
