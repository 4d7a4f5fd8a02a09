using System;

namespace Landezo.Devices
{
    /// <summary>
    /// A meter answered with a model that this program does not support; DeviceManager reports it
    /// as UNSUPPORTED with the model id.
    /// </summary>
    public class UnsupportedDeviceException : Exception
    {
        public UnsupportedDeviceException(string message, string modelId) : base(message)
        {
            ModelId = modelId;
        }

        public string ModelId { get; private set; }
    }
}
