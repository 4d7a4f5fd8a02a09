/*
 * Keeps, for each member instance number, the enumerations read from a spec XML, with each enum
 * value turned into a number through the device code table. A load method only stores the document
 * root. AddMember then registers a MemberEnumerations for an instance, replacing any earlier one,
 * and fills it via InitializeDefines. Without a loaded document, members are registered but stay
 * empty. The device model's code table must be loaded before AddMember for code names to resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Landezo.Utils;

namespace Landezo.Configuration
{
    public class DeviceEnumerations
    {
        private ObservableDictionary<int, MemberEnumerations> MemberEnumerations { get; set; }

        private XmlElement xml = null;

        public DeviceEnumerations()
        {
            MemberEnumerations = new ObservableDictionary<int, MemberEnumerations>();
        }

        public void LoadFromFile(string xmlSpecFilePath)
        {
            xml = xGenerator.XmlHelper.LoadXmlFile(xmlSpecFilePath).DocumentElement;
        }

        public void LoadFromResource(string resKey)
        {
            xml = xGenerator.XmlHelper.LoadXmlResource(resKey).DocumentElement;
        }

        public MemberEnumerations AddMember(DeviceMemberInfo memberInfo, int instance)
        {
            MemberEnumerations memberEnumerations = new MemberEnumerations() {MemberInstance = instance, MemberInfo = memberInfo};
            // An existing instance is replaced instead of making Add throw on a duplicate key.
            if (MemberEnumerations.ContainsKey(instance))
                MemberEnumerations.Remove(instance);
            MemberEnumerations.Add(instance, memberEnumerations );
            InitializeDefines(memberEnumerations);

            return memberEnumerations;
        }

        public MemberEnumerations GetMember(int instance)
        {
            // Returns null for an instance never added.
            if (!MemberEnumerations.ContainsKey(instance))
                return null;

            return MemberEnumerations[instance] as MemberEnumerations;
        }

        ///<summary>
        ///  Nach Devicetyp und Modul alle definierten/Sensoren bezogenen Enum-Werte einlesen.
        ///</summary>
        public void InitializeDefines(MemberEnumerations enumList )
        {
            if (xml == null)
                return;

            // Wählt die Define Knoten aller Geräte/Sensoren (auch auskommentierte)
            XmlNodeList xmlDefines = xGenerator.XmlHelper.SelectNodes(xml, "ns0:DataSet/ns0:Define");
            foreach (XmlElement xmlDefine in xmlDefines)
            {
                // GetElementsByTagName matches the qualified name "ns0:DefineId" literally, so
                // only elements written with that prefix count.
                if (xmlDefine.GetElementsByTagName("ns0:DefineId").Count<1)
                    continue;   // Kommentar enthält Define ohne Enum

                string key = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:DefineId");
                if(String.IsNullOrEmpty(key))
                    continue;   // bei einigen auskommentierten wohl der Fall

                // A define whose EnumDefinition lookup yields null is not treated as an
                // enumeration.
                if (xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:EnumDefinition") == null)
                    continue;   // Kein Enum 
                Enumeration enumer = new Enumeration(key);
                enumList.Add(key, enumer);

                foreach (XmlElement xmlEnumDefinition in xmlDefine.GetElementsByTagName("ns0:EnumDefinition"))
                {
                    string strValue = xGenerator.XmlHelper.GetValue(xmlEnumDefinition, "ns0:Value");
                    string strLabel = xGenerator.XmlHelper.GetValue(xmlEnumDefinition, "ns0:Label");
                    string strIsVisible = xGenerator.XmlHelper.GetValue(xmlEnumDefinition, "ns0:IsVisible");

                    UInt32 value = 0x00;
                    // A value that names a device code takes that code's number; e.g. "GG_PH" gets
                    // PSEL_MEASURE_PH's code through the alias table. Other text is parsed as a
                    // number, and a missing or unparsable value stays 0.
                    if (Models.DeviceModel.Instance.DeviceParameters.DeviceCodes.ContainsKey(strValue))
                    {
                        value = Models.DeviceModel.Instance.DeviceParameters.DeviceCodes[strValue];
                    }
                    else if (strValue != null)
                    {
                        PTypeConverter.StringParse<uint>(strValue, ref value);
                    }

                    // The Label read from the XML is replaced by DefineId_Value; e.g. define X
                    // with value 3 yields "X_3".
                    strLabel = key + "_" + strValue; // bequemere Zuordnung in DeviceLanguage

                    enumer.Add(new EnumItem(value, strLabel, strIsVisible, enumList.MemberInstance));
                }
            }
        }
    } // DeviceEnumerations
}
