/*
 * Models a tree of parameter menu nodes, where each node keeps its children, a parent link, a
 * label key and optional visibility and enabled bindings obtained from ConditionHelper. When a
 * node is built from a Member, it copies that member's info and instance id and subscribes to the
 * visibility binding's source, so later changes set IsVisible and make the parent recompute
 * HasVisibleItems. Adding a child sets its Parent and recomputes the parent's HasVisibleItems.
 * Device nodes, and module nodes receiving sensors, place new children in the order given by
 * MatmosDevice.GetSortedNodeAddr. Subclasses mark root or non-simple nodes and change where Label
 * comes from.
 */
using Landezo.Configuration;
using Landezo.Devices;
using Landezo.ViewModel;
using System.Collections.Generic;
using System.Windows.Data;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Collections;
using System.Windows;

namespace Landezo.Models
{
    public class ParameterMenuItem : ViewModel.ViewModelBase
    {
        /// <summary>
        /// Set only by the member constructor when a non-null member is passed; it stays null
        /// otherwise.
        /// </summary>
        public Member ParameterMember;

        public List<Parameter> Parameters { get { return _Parameters; } }

        private List<Parameter> _Parameters = new List<Parameter>();

        public DeviceMemberInfo DeviceMember { get; private set; }

		/// <summary>
		/// Binding path of the visibility condition; ConditionSource_PropertyChanged ignores change
		/// events for any other property name.
		/// </summary>
		private string _Prop;

		public string Label
		{
			get
			{
				// The label is translated on every read, so raising a "Label" change is enough to
				// make bound views fetch a fresh translation.
				return DeviceLanguage.LabelTranslate(LabelKey, InstanceId);
			}
		}

        /// <summary>
        /// Returns the text between the first "{" and the last "}" of the translated label, because
        /// .+ is greedy: "a {x} b {y}" gives "x} b {y". It returns null when there is no key, no
        /// translation or no braced text.
        /// </summary>
        public string LabelPattern()
        {
			if (LabelKey == null) return null;
            string res = DeviceModel.Instance.DeviceParameters.DeviceLanguage[LabelKey];
            if (res == null) return null;
            // Because .+ needs at least one character, an empty "{}" does not match and yields
            // null.
            Regex re = new Regex("{(.+)}");
            if (re.IsMatch(res))
                return re.Match(res).Groups[1].Value;
            return null;
        }

        private string _LabelKey;
        public string LabelKey
        {
            get { return _LabelKey; }
            set
            {
                _LabelKey = value;
                OnPropertyChanged("Label");
            }
        }

        /// <summary>
        /// Only a "ParameterSetValue" change is passed on, and it is passed on as a "Label" change
        /// so the displayed label is re-read.
        /// </summary>
        public void Parameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ParameterSetValue")
            {
                OnPropertyChanged("Label");
            }
        }

        public ParameterMenuItem()
        {
            IsVisible = true;
        }

        /// <summary>
        /// Without a member, InstanceId stays 0 and ConfigureConditions is skipped, so both
        /// condition bindings remain null.
        /// </summary>
        public ParameterMenuItem(Member memberParamList, string id, string _IsVisibleConditionString, string _IsEnabledCondition)
        {
            IsVisible = true;
            InstanceId = 0;
            GuiObjectId = id;
            IsVisibleConditionString = _IsVisibleConditionString;
            IsEnabledConditionString = _IsEnabledCondition;
            IsSimple = true;

            if (memberParamList != null)
            {
                ParameterMember = memberParamList;
                DeviceMember = memberParamList.MemberInfo;
                InstanceId = memberParamList.InstanceId;

                ConfigureConditions();
            }
        }

        /// <summary>
        /// The bindings are looked up by GuiObjectId plus a suffix; the condition strings are only
        /// checked for null and are never passed on.
        /// </summary>
        private void ConfigureConditions()
        {
			if (IsVisibleConditionString != null)
			{
				IsVisibleCondition = ConditionHelper.GetConditionBinding(GuiObjectId + "_IsVisible", null, ParameterMember);
				// The handler is attached to the binding source so later changes of the bound
				// property reach IsVisible; the initial value is not read here, so IsVisible stays
				// true until the first change event.
				var ncs = IsVisibleCondition.Source as INotifyPropertyChanged;
				var path = IsVisibleCondition.Path;
				_Prop = path.Path;

				ncs.PropertyChanged += ConditionSource_PropertyChanged;
			}
			else
			{
				IsVisible = true;
			}
                
            if (IsEnabledConditionString != null)
            {
                IsEnabledCondition = ConditionHelper.GetConditionBinding(GuiObjectId + "_IsEnabled", null, ParameterMember);
            }
        }

        public string GuiObjectId { get; private set; }

        private void ConditionSource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is read as a dictionary keyed by the binding path, and its value there is
            // cast to bool.
            if (e.PropertyName != _Prop) return;
            var cond = sender as IDictionary<string, object>;
            if (cond == null) return;
			IsVisible = (bool)cond[_Prop];
			// IsVisible raises no notification of its own, so the parent has to be told to recount
			// its visible children.
			if (Parent != null) Parent.CheckVisibleItems();
        }          

        public ParameterMenuItem Parent { get; set; }

        private readonly MtObservableCollection<ParameterMenuItem> _Items = new MtObservableCollection<ParameterMenuItem>();
        public MtObservableCollection<ParameterMenuItem> Items { get { return _Items; } }

        public bool IsRoot { get; set; }

        private bool _IsExpanded = false;
        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                _IsExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        private bool _IsSelected = false;
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private bool _HasError = false;
        public bool HasError
        {
            get { return _HasError; }
            set
            {
                _HasError = value;
                OnPropertyChanged("HasError");
            }
        }

        public bool IsPlaceholder { get; set; }

        public bool IsRemoveable { get; set; }

        public bool IsSimple { get; set; }

        public string IsVisibleConditionString { get; set; }
        public string IsEnabledConditionString { get; set; }

        public System.Windows.Data.Binding IsEnabledCondition { get; set; }
        public System.Windows.Data.Binding IsVisibleCondition { get; set; }

        public uint NodeAddr { get; internal set; }

        public int InstanceId
        {
            get;
            private set;
        }

        public string NodeText { get; set; }
                     
        public bool IsBringIntoView { get; set; }

        private bool _HasVisibleItems = false;
        public bool HasVisibleItems
        {
            get {
                return _HasVisibleItems;            
            }
            set
            {
                _HasVisibleItems = value;
                OnPropertyChanged("HasVisibleItems");
            }
        }
        public bool IsVisible { get; set; }

        /// <summary>
        /// Position among the parent's children; this needs Parent to be set.
        /// </summary>
        public int Index
        {
            get
            {
                return Parent.Items.IndexOf(this);
            }
        }

        /// <summary>
        /// Inserts at the caller's position and does not apply the node-address ordering.
        /// </summary>
        public void Add(int pos, ParameterMenuItem childMenu)
        {
            Items.Insert(pos, childMenu);
            childMenu.Parent = this;
            CheckVisibleItems();
        }

        public void Add(ParameterMenuItem childMenu)
        {
            // A new child is placed before the first existing child whose node address comes at or
            // after its own in the sorted list. With the list [5, 9, 12], children 5 and 12 and a
            // new child 9, newNodeIndex is 1. Child 5 has index 0, so pos becomes 1; child 12 has
            // index 2, so the loop stops and 9 is inserted at position 1. A child address not in
            // the list gives -1, so it goes to position 0.
            if (this is DeviceMenuItem || (this is ModulMenuItem && childMenu is SensorMenuItem))
            {
                // regroupieren
                var nodeList = MatmosDevice.GetSortedNodeAddr();
                var newNodeIndex = nodeList.IndexOf(childMenu.NodeAddr);

                int pos = 0;
                foreach (ParameterMenuItem item in Items)
                {
                    if (nodeList.IndexOf(item.NodeAddr) >= newNodeIndex)
                        break;
                    pos++;
                }
                Items.Insert(pos, childMenu);
            }
            else
            {
                Items.Add(childMenu);
            }
            childMenu.Parent = this;
            CheckVisibleItems();
        }

        /// <summary>
        /// Sets HasVisibleItems to true as soon as one child is visible; an empty child list gives
        /// false.
        /// </summary>
        private void CheckVisibleItems()
        {
            foreach (ParameterMenuItem item in Items)
            {
                if (item.IsVisible) {
                    HasVisibleItems = true;
                    return;
                }
            }
            HasVisibleItems = false;
        }

        /// <summary>
        /// Climbs only through ancestors whose exact type is ParameterMenuItem and stops at a
        /// device, module or sensor node or at the top. For a sensor over A over B, calling this on
        /// B gives [A's label, B's label]. Because the subclasses hide Label with new, these calls
        /// through ParameterMenuItem always use the translated base label.
        /// </summary>
        public List<string> GetPathToRoot()
        {
            List<string> result = new List<string>();
            result.Add(Label);

            ParameterMenuItem p = Parent;
            while(p != null && p.GetType() == typeof(ParameterMenuItem)) // DeviceMenuItem, ModulMenuItem, SensorMenuItem
            {
                result.Insert(0, p.Label);
                p = p.Parent;
            }
            return result;
        }
    }

	public class DeviceMenuItem : ParameterMenuItem
	{
		/// <summary>
		/// Stores the label through the base class's GetValue and SetValue and reads an unset value
		/// as an empty string; code holding a ParameterMenuItem reference still gets the translated
		/// label.
		/// </summary>
		public new string Label
		{
			get { return (string)GetValue() ?? ""; }
			set { SetValue(value); }
		}

		public DeviceMenuItem() : base()
		{
			IsRoot = true;
			IsSimple = false;
		}

		public DeviceMenuItem(Member memberParamList, string id, string _IsVisibleConditionString, string _IsEnabledCondition) : base(memberParamList, id, _IsVisibleConditionString, _IsEnabledCondition)
		{
			IsRoot = true;
			IsSimple = false;
		}
	}

	public class ModulMenuItem : ParameterMenuItem
    {
        public new string Label
        {
            get
            {
                // Uses the member info's own label, and falls back to the translated label when
                // there is no member or member info.
                if (ParameterMember == null || ParameterMember.MemberInfo == null)
                    return base.Label;
                return ParameterMember.MemberInfo.Label;
            }
        }

        public ModulMenuItem()
            : base()
        {
        }

        public ModulMenuItem(Member memberParamList, string id, string _IsVisibleConditionString, string _IsEnabledCondition)
            : base(memberParamList, id, _IsVisibleConditionString, _IsEnabledCondition)

        {
            IsSimple = false;
        }
    }

    public class SensorMenuItem : ParameterMenuItem
    {
        public SensorMenuItem(Member memberParamList, string id, string _IsVisibleConditionString, string _IsEnabledCondition)
            : base(memberParamList, id, _IsVisibleConditionString, _IsEnabledCondition)
        {
            IsSimple = false;
        }

        /// <summary>
        /// Returns the first child whose GuiObjectId begins with "JustData", or null if none does.
        /// </summary>
        public ParameterMenuItem GetJustDataMenu()
        {
            foreach (ParameterMenuItem item in Items)
            {
                if (item.GuiObjectId.StartsWith("JustData"))
                {
                    return item;
                }
            }
            return null;
        }
    }

}
