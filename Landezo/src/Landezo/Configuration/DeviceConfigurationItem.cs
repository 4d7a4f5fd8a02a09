using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Landezo.ViewModel;

namespace Landezo.Configuration
{
    /// <summary>
    /// One setting of a device: the command and parameter that read and write it, the type of its
    /// value, or several sub-values (MultiParam) that one command carries together.
    /// </summary>
    public class DeviceConfigurationItem : ViewModelBase
    {
        public string CommandName { get; set; }
        public string CommandParameterName { get; set; }
        public Type ValueType { get; set; }
        public bool IsCrypt { get; set; }
        public DeviceConfigurationItem[] MultiParam { get; set; }

        /// <summary>
        /// The method that last set Value, so a listener can tell edits (a binding, which sets it
        /// through reflection: "InvokeMethod", a dialog, a file) from reads of the device.
        /// </summary>
        public string PropertyChangedSource { get; private set; }

        public object Value
        {
            get { return GetValue(); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                var method = new StackFrame(1).GetMethod();
                PropertyChangedSource = method == null || method.DeclaringType == null || (method.DeclaringType.Namespace ?? "").StartsWith("System.Reflection")
                    ? "InvokeMethod"
                    : method.Name;
                SetValue(value);
            }
        }

        public bool IsVisible
        {
            get { return (bool)(GetValue() ?? true); }
            set { SetValue(value); }
        }

        public bool IsEnabled
        {
            get { return (bool)(GetValue() ?? true); }
            set { SetValue(value); }
        }
    }
}
