/*
 * Names the two parameter sets, A and B, that CopyParset copies between.
 */
namespace Landezo.Configuration
{
    public enum ParameterSet
    {
        A,
        B
    }
}
