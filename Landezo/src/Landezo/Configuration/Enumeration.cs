/*
 * A choice list of value/label items with a lazily built view of the items that are currently
 * visible. Items are either added directly or filled by provider methods with the FillEnumeration
 * signature, which clear the list and refill it. Each item gets its label either from a fixed text
 * or by translating a key for its instance.
 */
using DORRIRIO.KeyModul;

using Landezo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Landezo.Utils;
using Landezo.Controls;

namespace Landezo.Configuration
{
    public class Enumeration : List<EnumItem>
    {
        public string DefineId;
        private List<EnumItem> _VisibleItems = null;
        public Enumeration(string id)
        {
            DefineId = id;
        }

        public FillEnumeration DynamicEnumProvider { get; set; }

        public object DynamicEnumProviderParameter { get; set; }

        /// <summary>
        /// Matching uses Equals on the stored boxed value, so the types must agree: a boxed uint 5
        /// does not match a ulong 5.
        /// </summary>
        public bool ContainsValue(object value)
        {
            foreach (EnumItem item in this)
                if (item.Value.Equals(value)) return true;
            return false;
        }

        /// <summary>
        /// Built on first access and rebuilt only by Refresh, so items added later stay out of this
        /// view until Refresh runs again.
        /// </summary>
        public List<EnumItem> VisibleItems
        {
            get
            {
                if (_VisibleItems == null)
                {
                    _VisibleItems = new List<EnumItem>(this);
                    Refresh();
                }
                return _VisibleItems;
            }
        }

        internal void Refresh()
        {
            if (_VisibleItems == null)
                return;

            _VisibleItems.Clear();
            foreach (EnumItem item in this)
            {
                // An item that has already been added is skipped, so an item that is in the list
                // twice appears only once.
                if (_VisibleItems.Contains(item))
                {

                }
                else if (item.IsVisibleCondition != null)
                {
                    // Only the Binding is evaluated here; IsVisibleString is not read when
                    // visibility is decided.
                    if (ConditionHelper.EvalCondition(item.IsVisibleCondition))
                        _VisibleItems.Add(item);
                }
                else
                {
                    _VisibleItems.Add(item);
                }
            }
        }

        public delegate void FillEnumeration(Enumeration enumeration, int instanceId, object parameter, Type valueType);
    }


    public class EnumItem
    {
        private string _Label;

        public object Value { get; private set; }

        public string Label
        {
            get
            {
                // Evaluated on each access, so a key-based label follows the current translation.
                return _Label != null ? _Label : DeviceLanguage.LabelTranslate(LabelKey, InstanceId);
            }
        }

        public string LabelKey { get; set; }

        public Binding IsVisibleCondition { get; set; }

        public string IsVisibleString { get; set; }

        public int InstanceId { get; private set; }

        public EnumItem(object value, string labelKey, string conditionString, int instanceId)
        {
            Value = value;
            IsVisibleString = conditionString;
            _Label = null;
            LabelKey = labelKey;
            InstanceId = instanceId;
        }

        /// <summary>
        /// The literal label comes last in this constructor, an argument order that differs from
        /// the key-based constructor above.
        /// </summary>
        public EnumItem(object value, string conditionString, int instanceId, string label)
        {
            Value = value;
            IsVisibleString = conditionString;
            LabelKey = null;
            _Label = label;
            InstanceId = instanceId;
        }
    }
}
