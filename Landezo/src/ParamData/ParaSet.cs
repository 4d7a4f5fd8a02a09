/*
 * Parameter set A or B, backed by int, with A as zero.
 */
namespace ParamData
{
    public enum ParaSet : int
    {
        A = 0,
        B
    }
}
