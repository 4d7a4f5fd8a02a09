using System.Text;
using Landezo.Configuration;
using Landezo.Devices;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// Faults mended by the audit of the foundation and the configuration model, on the description
    /// shipped in Spec/.
    /// </summary>
    [Collection("DeviceModel")]
    public class CoreAuditTests
    {
        public CoreAuditTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // as App registers it
        }

        [Fact]
        public void MeasValueEnumerationProvider_ReadsTheMeasuredValueIdsOfTheShippedWrvFiles()
        {
            MeasValueEnumerationProvider.LoadFromFile(MatmosDevice.SpecFilePath);

            Assert.NotEqual(ParamData.ParameterIdValues.UNDEFINED_ID, MeasValueEnumerationProvider.GetParamValue("V_CC_COND"));
        }
    }
}
