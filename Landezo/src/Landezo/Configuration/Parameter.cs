using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Data;
using Landezo.Models;
using Landezo.Utils;
using Landezo.ViewModel;

namespace Landezo.Configuration
{
    /// <summary>
    /// One parameter of a member (GUI/PMV parameter, alias or Modbus command parameter) with one
    /// value per ParameterSet.
    /// </summary>
    public class Parameter : ViewModelBase
    {
        public Parameter()
        {
            Value = new ParameterValues(this);
        }

        public string ParameterId { get; set; }
        public string ObjectId { get; set; }
        public string LabelKey { get; set; }
        public string Range { get; set; }
        public string ModbusName { get; set; }
        public int InstanceId { get; set; }
        public int ByteCount { get; set; }
        public int ByteIndex { get; set; }
        public Type ValueType { get; set; }
        public Type ValueRawType { get; set; }
        public object DefaultValue { get; set; }
        public bool IsAlias { get; set; }
        public bool IsBanked { get; set; }
        public bool IsCrypt { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsDelta { get; set; }
        public bool HasError { get; set; }
        public bool IsValid { get; set; }
        public Parameter[] MultiParam { get; set; }
        public DataTable DataTable { get; set; }
        public string IsVisibleString { get; set; }
        public string IsEnabledString { get; set; }
        public Binding IsVisibleCondition { get; set; }
        public Binding IsEnabledCondition { get; set; }
        public Enumeration Enumeration { get; set; }
        public MeasValueParameterFormatter Formatter { get; set; }

        /// <summary>
        /// The value of each parameter set: Value[ParameterSet.A].
        /// </summary>
        public ParameterValues Value { get; private set; }

        /// <summary>
        /// The value of the current parameter set (DeviceParameters.ParameterSetCurrent) when the
        /// parameter is banked, else of set A.
        /// Every assignment raises "Value" and "ParameterSetValue", even of the same object:
        /// CybezoProgramStep and CybezoDayEvent change the byte[] in place and assign it again so
        /// that the day program and the bindings redraw; SetParameterDefault (Refresh) and
        /// MeasValueParameterFormatter.DerivedChanged (null, then the old value) only add a
        /// redundant notification, which does them no harm.
        /// </summary>
        public object ParameterSetValue
        {
            get { return Value[CurrentSet]; }
            set { Value[CurrentSet] = value; }
        }

        private ParameterSet CurrentSet
        {
            get { return IsBanked ? DeviceModel.Instance.DeviceParameters.ParameterSetCurrent : ParameterSet.A; }
        }

        public bool IsVisible
        {
            get { return IsVisibleCondition == null || ConditionHelper.EvalCondition(IsVisibleCondition); }
        }

        public bool IsEnabled
        {
            get { return IsEnabledCondition == null || ConditionHelper.EvalCondition(IsEnabledCondition); }
        }

        public string Label
        {
            get { return DeviceLanguage.LabelTranslate(LabelKey, InstanceId); }
        }

        /// <summary>
        /// The value as shown in a label: the label of the matching enum item, else the value as text.
        /// </summary>
        public string DisplayValue()
        {
            object value = ParameterSetValue;
            if (Enumeration != null && value != null)
            {
                foreach (EnumItem item in Enumeration)
                    if (PTypeConverter.ToUInt64(item.Value) == PTypeConverter.ToUInt64(value))
                        return item.Label;
            }
            return value?.ToString();
        }

        /// <summary>
        /// Tells the GUI that the enumeration's items changed.
        /// </summary>
        public void EnumChanged()
        {
            OnPropertyChanged("Enumeration");
        }

        /// <summary>
        /// Tells the GUI that the value changed, e.g. after an array was changed in place.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged("Value");
            OnPropertyChanged("ParameterSetValue");
        }

        /// <summary>
        /// Values by ParameterSet; a set never written reads null, and every write notifies the owner.
        /// </summary>
        public class ParameterValues : Dictionary<ParameterSet, object>
        {
            private readonly Parameter _Owner;

            internal ParameterValues(Parameter owner)
            {
                _Owner = owner;
            }

            public new object this[ParameterSet set]
            {
                get
                {
                    object value;
                    return TryGetValue(set, out value) ? value : null;
                }
                set
                {
                    base[set] = value;
                    _Owner.Refresh();
                }
            }
        }
    }
}
