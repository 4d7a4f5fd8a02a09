/*
 * Keeps a fixed, in-memory catalogue of six device types and looks them up. Each entry's version
 * table is filled from application settings while the list is built. GetByProjectId picks an entry
 * by project id and EX flag, and also by variant for one project id. GetModelVersion then maps a
 * firmware number to a model version string through the chosen entry's version table.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using Landezo.Types;
using System.Runtime.Serialization.Formatters.Binary;
using Landezo.ViewModel;
using Landezo.Utils;

namespace Landezo.Devices
{
    /// <summary>
    /// Holds the list of known device types.
    /// </summary>
    public class DeviceTypeIndex
    {

        /// <summary>
        /// Device types hardcoded.
        /// </summary>
        private MtObservableCollection<DeviceType> _DeviceTypeList = new MtObservableCollection<DeviceType>
        {
            new DeviceType
            {
                // Object initializer assignments run in the order written, so HistoricalVersions
                // must be set before AddVersions in every entry, because that setter adds the
                // parsed "version,model" lines into the dictionary.
                Project = "Protos II Front",
                ProjectId = "00050001",
                DeviceTypeName = "Protos",
                DeviceModelName = "Protos II 4400",
                IsEx = false,
                HistoricalVersions = new Dictionary<string,string>(),
                AddVersions = Landezo.Properties.Settings.Default.AddProtosVersions
            },
            new DeviceType
            {
                Project = "Protos II Front",
                ProjectId = "00050001",
                DeviceTypeName = "Protos",
                DeviceModelName = "Protos II 4400X",
                IsEx = true,
                HistoricalVersions = new Dictionary<string,string>(),
                AddVersions = Landezo.Properties.Settings.Default.AddProtosVersions
            },
            new DeviceType
            {
                Project = "Stratos Multi",
                ProjectId = "00100001",
                DeviceVariant = DeviceType.STRATOS_IF4000,
                DeviceTypeName = "Stratos",
                DeviceModelName = "Stratos Multi E401N",
                IsEx = false,
                HistoricalVersions = new Dictionary<string,string>(),
                AddVersions = Landezo.Properties.Settings.Default.AddStratosIfVersions
            },
            new DeviceType
            {
                Project = "Stratos Multi",
                ProjectId = "00100001",
                DeviceVariant = DeviceType.STRATOS_IF4000,
                DeviceTypeName = "Stratos",
                DeviceModelName = "Stratos Multi E401X",
                IsEx = true,
                HistoricalVersions = new Dictionary<string,string>(),
                AddVersions = Landezo.Properties.Settings.Default.AddStratosIfVersions
            },
            new DeviceType
            {
                Project = "Stratos Multi",
                ProjectId = "00100001",
                DeviceVariant = DeviceType.STRATOS_EIP,
                DeviceTypeName = "Stratos",
                DeviceModelName = "Stratos Multi E471N",
                IsEx = false,
                HistoricalVersions = new Dictionary<string,string>(),
                AddVersions = Landezo.Properties.Settings.Default.AddStratosEipVersions
            },
            new DeviceType
            {
                Project = "Stratos Multi",
                ProjectId = "00100001",
                DeviceVariant = DeviceType.STRATOS_PN,
                DeviceTypeName = "Stratos",
                DeviceModelName = "Stratos Multi E461N",
                IsEx = false,
                HistoricalVersions = new Dictionary<string,string>(),
                AddVersions = Landezo.Properties.Settings.Default.AddStratosPnVersions
            },
        };
        /// <summary>
        /// Gets the list of known device types.
        /// </summary>
         public MtObservableCollection<DeviceType> DeviceTypeList
        {
            get { return _DeviceTypeList; }
        }
        /// <summary>
        /// Gets the device type matching the project id, the EX flag and, for Stratos, the device variant.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="tmpEx">True for the EX version.</param>
        /// <param name="deviceVariant">The device variant.</param>
        /// <returns>The matching device type or null.</returns>
        public DeviceType GetByProjectId(string projectId, bool tmpEx, ushort deviceVariant)
        {
            // Variants of 0 or above 3 are treated as 1, so a call with project id 00100001, EX
            // false and variant 0 returns the E401N entry.
            if (deviceVariant  < 1 || deviceVariant > 3)
                deviceVariant = 1;

            foreach (var type in _DeviceTypeList)
            {
                // Only project id 00100001 has entries that differ by variant, so only there must
                // the variant match; list order decides ties, e.g. (00100001, false, 2) returns
                // E471N.
                if (projectId == "00100001" && type.ProjectId == projectId && tmpEx == type.IsEx && type.DeviceVariant == deviceVariant)
                    return type;
                // Other project ids ignore the variant, e.g. (00050001, true, any) skips the 4400
                // entry and returns 4400X.
                if (projectId != "00100001" && type.ProjectId == projectId && tmpEx == type.IsEx)
                    return type;

            }
            // An unknown project id or an EX flag with no entry yields null, so callers must check
            // the result.
            return null;
        }


        public static string GetModelVersion(DeviceType devType, uint tmpFwNumber)
        {
            string modelVersion = null;
            modelVersion = null;
            // In debug mode no lookup happens, and the result is an empty string rather than null.
            if (Properties.Settings.Default.Debug)
            {
                return "";
            }
            foreach (var tmpVerNums in devType.HistoricalVersions)
            {
                // An exact match on the converted version number ends the search at once.
                if (tmpFwNumber == PTypeConverter.VersionToVersionNumber(tmpVerNums.Key))
                {
                    modelVersion = tmpVerNums.Value;
                    break;
                }
                else if ((tmpFwNumber / (uint)100) * 100 == PTypeConverter.VersionToVersionNumber(tmpVerNums.Key))
                {
                    // A match on the firmware number rounded down to hundreds (1234 becomes 1200
                    // by integer division) is kept only as a fallback while the loop goes on. A
                    // later exact match replaces it, and a later rounded match overwrites it.
                    modelVersion = tmpVerNums.Value;
                    continue;
                }
            }
            // Null when neither test matched any entry.
            return modelVersion;
        }
    }
}
