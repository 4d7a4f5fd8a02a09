using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.Xml.Schema;
using Landezo.Types;
using System.Runtime.Serialization.Formatters.Binary;
using Landezo.ViewModel;
using System.Collections.Specialized;

namespace Landezo.Devices
{
    public class DeviceType
    {
        /// <summary>
        /// Values accepted by GetByProjectId; anything outside 1 to 3 is treated as 1.
        /// </summary>
        public const ushort STRATOS_IF4000 = 1;
        public const ushort STRATOS_EIP = 2;
        public const ushort STRATOS_PN = 3;
        /// <summary>
        /// Gets or sets the name of the underlying device type.
        /// </summary>
        /// <value>The device type name.</value>
        public string DeviceTypeName { get; set; }

        /// <summary>
        /// Gets or sets the model name of the underlying device type.
        /// </summary>
        /// <value>The device model name.</value>
        public string DeviceModelName { get; internal set; }

        
        public ushort DeviceVariant { get; set; }
        /// <summary>
        /// Is the EX version.
        /// </summary>
        /// <value>Is the EX version.</value>
        public bool IsEx { get; set; }
        /// <summary>
        /// A new image is built on every read, loaded from a resource named after DeviceTypeName.
        /// </summary>
        public BitmapImage DeviceTypeImage { get { return new BitmapImage(new Uri("/Devices/" + DeviceTypeName + ".png", UriKind.RelativeOrAbsolute)); } }

        /// <summary>
        /// Gets or sets the list of historical versions.
        /// </summary>
        /// <value>The versions list.</value>
        public Dictionary<string, string> HistoricalVersions { get; set; }

        /// <summary>
        /// Write-only: each item is a "version,model" string merged into HistoricalVersions, which
        /// must already be non-null.
        /// </summary>
        public StringCollection AddVersions
        {
            set
            {
                foreach (var item in value)
                {
                    var line = item.Split(',');
                    // Entries prefixed "Debug:" are kept, without the prefix, only in debug mode
                    // and skipped otherwise.
                    if (line[0].StartsWith("Debug:"))
                    {
                        if (Landezo.Properties.Settings.Default.Debug)
                            line[0] = line[0].Replace("Debug:", "");
                        else
                            continue;
                    }
                    // Only "version,model" pairs are taken; lines with more or fewer commas are
                    // ignored silently.
                    if (line != null && line.Length == 2)
                    {
                        // A repeated version key throws here, since Dictionary.Add rejects
                        // duplicates.
                        HistoricalVersions.Add(line[0], line[1]);
                    }
                }
            }
        }

        public string ProjectId { get; internal set; }

        public string Project { get; internal set; }
    }
}
