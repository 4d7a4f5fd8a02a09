/*
 * The converter callback signature and the directions a conversion can run.
 */
using ParamData;

namespace ParamConverter
{
    public delegate bool ConverterFunc(ConverterData data, ConverterConfig config);

    public enum ConverterDirection
    {
        FORWARD = 0,
        BACKWARD,
        GET_UNIT_SCALE
    };
}
