using System.IO;
using System.Text;
using Landezo.Configuration;
using Landezo.Devices;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// Reading the device description: MeasValueEnumerationProvider on the description shipped in
    /// Spec/, and XmlHelper on a small layout file.
    /// </summary>
    [Collection("DeviceModel")]
    public class DescriptionTests
    {
        public DescriptionTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // as App registers it
        }

        [Fact]
        public void MeasValueEnumerationProvider_ReadsTheMeasuredValueIdsOfTheShippedWrvFiles()
        {
            MeasValueEnumerationProvider.LoadFromFile(MatmosDevice.SpecFilePath);

            Assert.NotEqual(ParamData.ParameterIdValues.UNDEFINED_ID, MeasValueEnumerationProvider.GetParamValue("V_CC_COND"));
        }

        [Fact]
        public void XmlHelper_SetValue_ReplacesTheValueOfTheElementTheMenuReads()
        {
            // DeviceMenu writes the IsVisible of a "&" reference into the GuiObject it refers to.
            string file = Path.Combine(Path.GetTempPath(), "landezo_gui.xml");
            File.WriteAllText(file, "<?xml version='1.0' encoding='utf-8'?><ns0:root xmlns:ns0='http://vendor.example/ModbusLayout'>" +
                                    "<ns0:GuiObject><ns0:IsVisible>GG_AUTO</ns0:IsVisible></ns0:GuiObject></ns0:root>");
            var guiObject = xGenerator.XmlHelper.LoadXmlFile(file).DocumentElement.FirstChild;
            File.Delete(file);

            xGenerator.XmlHelper.SetValue(guiObject, "IsVisible", "false");

            Assert.Equal("false", xGenerator.XmlHelper.GetValue(guiObject, "ns0:IsVisible"));
            Assert.Single(guiObject.ChildNodes);
        }
    }
}
