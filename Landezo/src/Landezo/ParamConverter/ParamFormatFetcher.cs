/*
 * Looks up a display format for the parameter whose id is given to the constructor, and copies its
 * print format, unit key, converter name and range into the caller's ref arguments.
 * gg_bDerivedFormat derives the format key from the parameter's set A value through
 * MeasValueEnumerationProvider. gl_bUniDerivedFormat picks a fixed key from the parameter's set
 * value and, in one case, from the type of the measurement channel it points at. Both return false
 * and leave every ref argument as passed when the parameter or its format is not found.
 */
using System;
using System.Reflection;
using ParamConverter;
using Landezo.Configuration;
using Landezo.Models;

namespace Landezo.ParamConverter
{
    /// <summary>
    /// This class matches unit formats for parameters by using the four digit id as key
    /// It can be overloaded for classes with more complicated format behaviour
    /// </summary>
    class ParamFormatFetcher
    {
        /// <summary>
        /// Id of the parameter to look up in the Member passed to each method; set once by the
        /// constructor.
        /// </summary>
        private readonly string _parameterId;
        /// <summary>
        /// Parameter set used to index the parameter's Value in gg_bDerivedFormat;
        /// gl_bUniDerivedFormat reads ParameterSetValue instead.
        /// </summary>
        private readonly ParameterSet ParamSet = ParameterSet.A;
        public ParamFormatFetcher (string parameterId)
        {
            _parameterId = parameterId;
        }

        /// <summary>
        /// Return unit format, uses the meas value id inside the parameter set A value to key into the format table
        /// </summary>
        /// <returns></returns>
        public bool gg_bDerivedFormat(Member memberParams, DeviceFormats deviceFormats, 
            ref string printFormatString, ref string unitCode, ref string convFunc, ref string range)
        {
            // A parameter absent from memberParams yields false before any output is touched.
            if (memberParams.GetByParameterId(_parameterId) == null)
            {
                return false;
            }
            // The stored set A value is taken as a numeric id and mapped to a measurement value,
            // whose format id is the key into deviceFormats.
            var id = Convert.ToUInt64(memberParams.GetByParameterId(_parameterId).Value[ParamSet]);
            var measValue = MeasValueEnumerationProvider.ToMeasValue(id);

            var formatId = MeasValueEnumerationProvider.GetFormatId(measValue); // as string (key)
            // A null format id, or one missing from deviceFormats, means no format, so the method
            // returns false.
            if (formatId != null && deviceFormats.ContainsKey(formatId)) 
            {
                printFormatString = deviceFormats[formatId].FormatString;
                unitCode = deviceFormats[formatId].UnitKey;
                // The auto-ranger name is used only when ParamUnitConverter declares a public
                // field of that name, found by reflection; otherwise the converter name is
                // returned, which may itself be null.
                convFunc = deviceFormats[formatId].AutoRangerName != null &&
                           typeof(ParamUnitConverter).GetField(deviceFormats[formatId].AutoRangerName) != null ?
                    deviceFormats[formatId].AutoRangerName : deviceFormats[formatId].ConverterName;
                range = deviceFormats[formatId].Range;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Return unit format, uses the meas value id inside the parameter set A value to key into the format table
        /// slightly different from gama version
        /// </summary>
        /// <returns></returns>
        public bool gl_bUniDerivedFormat(Member memberParams, DeviceFormats deviceFormats, 
            ref string printFormatString, ref string unitCode, ref string convFunc, ref string range)
        {
            // Stays null when the set value is none of 0, 1 or 2, or when a selected channel can't
            // be found, and a null key makes the method return false.
            string formatDefinition = null;

            if (memberParams.GetByParameterId(_parameterId) == null)
            {
                return false;
            }
            // The set value is converted and compared up to three times; 0 and 2 map straight to a
            // key, while 1 looks at the measurement channel below.
            if (Convert.ToUInt32(memberParams.GetByParameterId(_parameterId).ParameterSetValue) == 0)
            {
                formatDefinition = "GL_MW_TYPE_FACTOR_4";
            }
            else if (Convert.ToUInt32(memberParams.GetByParameterId(_parameterId).ParameterSetValue) == 2)
            {
                formatDefinition = "GL_MW_TYPE_TEMPERATURE";
            }
            else if (Convert.ToUInt32(memberParams.GetByParameterId(_parameterId).ParameterSetValue) == 1)
            {
                // based on sel type
                var channelAddress =
                    Convert.ToUInt32(
                        memberParams.GetByParameterId("P_UNI_U32_MEAS_CHANNEL")?.ParameterSetValue);
                // A missing P_UNI_U32_MEAS_CHANNEL parameter gives null, which Convert.ToUInt32
                // turns into 0, so it is handled like no channel selected.
                if (channelAddress == 0)
                {
                    // no channel selected
                    formatDefinition = "GL_MW_TYPE_FACTOR_4";
                }
                else
                {
                    // A nonzero address is resolved to the channel's Member through the
                    // DeviceModel singleton.
                    var channelMember =
                        DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(
                            Convert.ToUInt32(channelAddress));
                    if (channelMember != null)
                    {
                        var channelMeasType = channelMember.Get("ChMeasType")?.ParameterSetValue;
                        // The channel's measurement type chooses the key: the GG_PH code gives the
                        // ORP or PH key depending on the sensor type, either conductivity code the
                        // COND_LF key, the GG_OXY code the OXY_PP key, and any other type the
                        // FACTOR_4 key.
                        if (Convert.ToUInt32(channelMeasType) ==
                            DeviceModel.Instance.DeviceParameters.DeviceCodes["GG_PH"])
                        {
                            // PH device
                            var channelSensorType = channelMember.Get("ChSensorType")?.ParameterSetValue;
                            if (Convert.ToUInt32(channelSensorType) ==
                                DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_ORP"])
                            {
                                // ORP on PH Device
                                formatDefinition = "GL_MW_TYPE_ORP";
                            }
                            else
                            {
                                // PH on PH Device
                                formatDefinition = "GL_MW_TYPE_PH";
                            }
                        }
                        else if(Convert.ToUInt32(channelMeasType) ==
                                DeviceModel.Instance.DeviceParameters.DeviceCodes["GG_COND"]
                                || Convert.ToUInt32(channelMeasType) ==
                                DeviceModel.Instance.DeviceParameters.DeviceCodes["GG_CONDI"])
                        {
                            // conductivity device
                            formatDefinition = "GL_MW_TYPE_COND_LF";
                        }
                        else if (Convert.ToUInt32(channelMeasType) ==
                                DeviceModel.Instance.DeviceParameters.DeviceCodes["GG_OXY"])
                        {
                            // oxygen device
                            formatDefinition = "GL_MW_TYPE_OXY_PP";
                        }
                        else
                        {
                            formatDefinition = "GL_MW_TYPE_FACTOR_4";
                        }
                    }
                }
            }
            if (formatDefinition != null && deviceFormats.ContainsKey(formatDefinition)) 
            {
                printFormatString = deviceFormats[formatDefinition].FormatString;
                unitCode = deviceFormats[formatDefinition].UnitKey;
                // Unlike gg_bDerivedFormat, a non-null AutoRangerName here always overrides
                // ConverterName without checking ParamUnitConverter, and when both are null
                // convFunc keeps the caller's value.
                if (deviceFormats[formatDefinition].ConverterName != null)
                    convFunc = deviceFormats[formatDefinition].ConverterName;
                if (deviceFormats[formatDefinition].AutoRangerName != null)
                    convFunc = deviceFormats[formatDefinition].AutoRangerName;
                range = deviceFormats[formatDefinition].Range;
                return true;
            }

            return false;
        }
    }
}
