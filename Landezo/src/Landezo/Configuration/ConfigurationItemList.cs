/*
 * Saves and loads the values of a device's configuration items as an XML document, handling this
 * list and the optional channel II list the same way. Writing puts the device type, model id and
 * version on the root, then one Channel element per non-null list with an Item per key; items with
 * MultiParam get one Param child per sub-parameter instead of a value of their own. Reading
 * refuses a file whose type or model id differ, then updates only keys already present in the
 * matching list. Each value is turned into culture-invariant text by ToText and parsed back by
 * FromText, with IsCrypt values passed through Crypt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Landezo.Utils;

namespace Landezo.Configuration
{
    /// <summary>
    /// The settings of one channel of a device by name, in the order they were added. First is this
    /// list, Second the list of channel II (null on a single-channel device).
    /// The file form is XML: the device type and version, then per channel each item's value
    /// (IsCrypt values encrypted with Crypt); a file of another device type is refused.
    /// </summary>
    public class ConfigurationItemList : Dictionary<string, DeviceConfigurationItem>
    {
        /// <summary>
        /// Has no setter here, so only a derived class can fill it; while it is null, writing and
        /// reading handle only this list.
        /// </summary>
        protected ConfigurationItemList _Second;

        public string DeviceType { get; set; }
        public string DeviceModelId { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Written as the Number attribute of the channel's element; on reading, an element with
        /// this number goes to this list and every other number goes to Second.
        /// </summary>
        public int Channel { get; set; }

        public ConfigurationItemList First
        {
            get { return this; }
        }

        public ConfigurationItemList Second
        {
            get { return _Second; }
        }

        public void WriteConfigurationToFile(string fileName)
        {
            var root = new XElement("Configuration",
                new XAttribute("DeviceType", DeviceType ?? ""),
                new XAttribute("DeviceModelId", DeviceModelId ?? ""),
                new XAttribute("Version", Version));
            // A single-channel device has a null Second, so only one Channel element is written.
            foreach (var list in new[] { First, Second })
            {
                if (list == null) continue;
                var channel = new XElement("Channel", new XAttribute("Number", list.Channel));
                foreach (var entry in list)
                {
                    var item = new XElement("Item", new XAttribute("Key", entry.Key));
                    // For a MultiParam item only the sub-parameters' values are written, each
                    // under its CommandParameterName; the item's own Value is not stored.
                    if (entry.Value.MultiParam != null)
                    {
                        foreach (var param in entry.Value.MultiParam)
                            item.Add(WriteValue(new XElement("Param", new XAttribute("Name", param.CommandParameterName)), param));
                    }
                    else
                        WriteValue(item, entry.Value);
                    channel.Add(item);
                }
                root.Add(channel);
            }
            new XDocument(root).Save(fileName);
        }

        public void ReadConfigurationFromFile(string fileName)
        {
            var root = XDocument.Load(fileName).Root;
            // The root must be named Configuration; any other XML document is rejected before
            // anything is changed.
            if (root == null || root.Name != "Configuration")
                throw new FormatException("No device configuration: " + fileName);
            // A null DeviceType or DeviceModelId is compared as "", which matches what
            // WriteConfigurationToFile writes for it; a file without these attributes yields null
            // and is refused.
            if ((string)root.Attribute("DeviceType") != (DeviceType ?? "") || (string)root.Attribute("DeviceModelId") != (DeviceModelId ?? ""))
                throw new InvalidDeviceTypeException(string.Format("The file holds the configuration of '{0}', not of '{1}'.",
                    (string)root.Attribute("DeviceType") + (string)root.Attribute("DeviceModelId"), DeviceType + DeviceModelId));

            foreach (var channel in root.Elements("Channel"))
            {
                // Example: a file with channels 1 and 2 read into a list whose Channel is 1 sends
                // channel 2 to Second; with Second null that channel is skipped.
                var list = (int)channel.Attribute("Number") == Channel ? First : Second;
                if (list == null) continue;
                foreach (var xItem in channel.Elements("Item"))
                {
                    DeviceConfigurationItem item;
                    // Keys the list doesn't hold are ignored, and items absent from the file keep
                    // their current values.
                    if (!list.TryGetValue((string)xItem.Attribute("Key"), out item)) continue;
                    if (item.MultiParam == null)
                    {
                        // No Type attribute means a null value was written, so the current value
                        // is kept instead of being set to null.
                        if (xItem.Attribute("Type") != null) item.Value = ReadValue(xItem, item);
                        continue;
                    }
                    foreach (var xParam in xItem.Elements("Param"))
                    {
                        // Parameters are matched by name; a Param naming no sub-parameter is
                        // skipped.
                        var param = item.MultiParam.FirstOrDefault(p => p.CommandParameterName == (string)xParam.Attribute("Name"));
                        if (param != null && xParam.Attribute("Type") != null) param.Value = ReadValue(xParam, param);
                    }
                }
            }
        }

        private static XElement WriteValue(XElement element, DeviceConfigurationItem item)
        {
            // A null value leaves the element with neither a Type attribute nor text.
            if (item.Value == null) return element;
            // The runtime type's FullName is what ReadValue resolves with Type.GetType(..., true),
            // which throws when the name can't be resolved.
            element.Add(new XAttribute("Type", item.Value.GetType().FullName));
            var text = ToText(item.Value);
            element.Add(item.IsCrypt ? Crypt.Encrypt(text) : text);
            return element;
        }

        private static object ReadValue(XElement element, DeviceConfigurationItem item)
        {
            // Encrypted values are decrypted before parsing, the reverse of WriteValue's order.
            var text = item.IsCrypt ? Crypt.Decrypt(element.Value) : element.Value;
            return FromText(text, Type.GetType((string)element.Attribute("Type"), true));
        }

        // Arrays (byte[], ushort[], float[], double[][]) are written as their elements separated
        // by ';', one level deeper by '|'; single values culture-invariant, dates round-trip.
        private static string ToText(object value)
        {
            // Checked before the general Array case so a byte array becomes one Base64 string
            // instead of a list of numbers.
            if (value is byte[] bytes) return Convert.ToBase64String(bytes);
            if (value is Array array)
            {
                // Example: a double[][] holding {1,2} and {3} has array elements, so the outer
                // separator is '|' and the inner ';', giving "1;2|3".
                var separator = array.GetType().GetElementType().IsArray ? "|" : ";";
                return string.Join(separator, array.Cast<object>().Select(ToText));
            }
            if (value is DateTime dateTime) return dateTime.ToString("o", CultureInfo.InvariantCulture);
            // "R" gives text that parses back to the same float or double.
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            // Matches the Base64 form ToText gives byte arrays.
            if (type == typeof(byte[])) return Convert.FromBase64String(text);
            if (type.IsArray)
            {
                var elementType = type.GetElementType();
                // Empty text becomes a zero-length array, because Split would return one empty
                // part that could not be parsed; "1;2|3" as double[][] splits on '|' into "1;2"
                // and "3", each then split on ';'.
                var parts = text.Length == 0 ? new string[0] : text.Split(elementType.IsArray ? '|' : ';');
                var array = Array.CreateInstance(elementType, parts.Length);
                for (int i = 0; i < parts.Length; i++)
                    array.SetValue(FromText(parts[i], elementType), i);
                return array;
            }
            // RoundtripKind keeps the Kind written by the "o" format, so a UTC or local time comes
            // back as it was.
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
