/*
 * Builds the device parameter menu tree from a GUI XML spec. Loading parses the GuiObject list
 * into a parent-to-children map based on each entry's Label Level, and it refreshes the shared GUI
 * parameter, lock and favourite tables. AddMember then expands one device member, level by level,
 * into a tree of menu items. It places that tree under its parent member's menu or in the root
 * menu, taking over the slot of any earlier item at the same node address. A static registry keeps
 * the root menu for each node address, and placeholders, removal and ReplaceAt also update it. One
 * of the load methods must run before AddMember, because expanding a member reads the parsed XML
 * and the map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Xml;
using Localization;
using xGenerator;
using Landezo.Controls;
using Landezo.Devices;
using Landezo.Models;
using Landezo.ViewModel;

namespace Landezo.Configuration
{
    public class DeviceMenu
    {
        /// <summary>
        /// Display settings for each GuiObject, keyed by ObjectId with '*', '&amp;' and '%'
        /// removed; it is rebuilt on every load.
        /// </summary>
        public Dictionary<string, GuiParameter> GuiParam = new Dictionary<string, GuiParameter>();
        /// <summary>
        /// ParameterIds of every GuiObject that has one, in document order; duplicates are kept.
        /// </summary>
        public List<string> PmvParam = new List<string>();
        /// <summary>
        /// Static registry from node address to that member's root menu item, shared by all
        /// DeviceMenu instances. The Create*MenuItem helpers and ReplaceAt add entries;
        /// RemoveMember and RemoveAll remove them.
        /// </summary>
        public static Dictionary<uint, ParameterMenuItem> MemberRootMenus = 
            new Dictionary<uint, ParameterMenuItem>();
        /// <summary>
        /// Static breadth-first work list for CreateMemberMenu: key n holds the items at depth n
        /// whose children are still to be built.
        /// </summary>
        private static Dictionary<int, List<ParameterMenuItem>> _todoObjects =
            new Dictionary<int, List<ParameterMenuItem>>();
        private XmlElement xml;

        /// <summary>
        /// Maps a parent's raw ObjectId, or "root", to its direct child GuiObject nodes in document
        /// order.
        /// </summary>
        private Dictionary<string, List<XmlNode>> _menuParentChildHash;
        private DeviceMenuItem _RootMenu;

        public DeviceMenuItem RootMenu
        {
            get
            {
                // Created lazily on first access with the translated no-device label, so the
                // getter never returns null.
                if (_RootMenu == null)
                    _RootMenu = new DeviceMenuItem()
                    {
                        Label = Translate.Get("DEVICE_NONE")
                    };
                return _RootMenu;
            }
        }

        public void LoadFromFile(string xmlSpecFilePath)
        {
            xml = XmlHelper.LoadXmlFile(xmlSpecFilePath).DocumentElement;
            // Building the map also clears and refills GuiParam, PmvParam and the model's lock and
            // favourite tables.
            _menuParentChildHash = CreateMenuParentChildHash(xml, "ns0:DataSet/ns0:Gui/ns0:GuiObject");
        }
        
        public void LoadFromResource(string resKey)
        {
            xml = XmlHelper.LoadXmlResource(resKey).DocumentElement;
            _menuParentChildHash = CreateMenuParentChildHash(xml, "ns0:DataSet/ns0:Gui/ns0:GuiObject");
        }

        #region Create virtual device

        /// <summary>
        /// Appends list to the entry for key, creating the entry first. The key is created even for
        /// an empty list, so CreateMemberMenu's loop visits one extra, empty depth before it stops.
        /// </summary>
        public static void AddToHash(Dictionary<int, List<ParameterMenuItem>> dict, int key, List<ParameterMenuItem> list)
        {
            if (!dict.ContainsKey(key))
                dict.Add(key, new List<ParameterMenuItem>());

            dict[key].AddRange(list);
        }
        
        /// <summary>
        /// Makes a module-style item with no member configuration for a node address and registers
        /// it, replacing any existing entry. It is not attached to RootMenu until AddPlaceHolder is
        /// called.
        /// </summary>
        public static ParameterMenuItem CreatePlaceholder(uint nodeAddr)
        {
            var memberId = "NO_MODULE";
            var objectId = "Placeholder";
            var nodeText = MeasValueEnumerationProvider.GetNodeText(nodeAddr);
            var item = new ModulMenuItem(null, objectId, null, null)
            {
                NodeText = nodeText,
                LabelKey = memberId,
                IsPlaceholder = true,
                NodeAddr = nodeAddr,
            };
            MemberRootMenus[nodeAddr] = item;
            return item;
        }

        /// <summary>
        /// Builds the depth-0 item of a module member from the current device's configuration for
        /// the instance. It marks the item removable and registers it under nodeAddr, replacing any
        /// earlier item such as a placeholder.
        /// </summary>
        private ModulMenuItem CreateModulMenuItem(DeviceMemberInfo member, int instance, uint nodeAddr)
        {
            var memberConfig = DeviceManager.Instance.CurrentDevice.GetMemberConfiguration(instance);
            var item = new ModulMenuItem(memberConfig, member.MenuRootParam, null, null)
            {
                LabelKey = member.LabelKey,
                IsPlaceholder = false,
                IsRemoveable = true,
                NodeAddr = nodeAddr,
                NodeText = MeasValueEnumerationProvider.GetNodeText(nodeAddr),
            };
            MemberRootMenus[nodeAddr] = item;
            return item;
        }
        /// <summary>
        /// Same as CreateModulMenuItem for sensors, except that IsRemoveable is not set.
        /// </summary>
        private SensorMenuItem CreateSensorMenuItem(DeviceMemberInfo member, int instance, uint nodeAddr)
        {
            var memberConfig = DeviceManager.Instance.CurrentDevice.GetMemberConfiguration(instance);
            var item = new SensorMenuItem(memberConfig, member.MenuRootParam, null, null)
            {
                LabelKey = member.LabelKey,
                IsPlaceholder = false,
                NodeAddr = nodeAddr,
                NodeText = MeasValueEnumerationProvider.GetNodeText(nodeAddr),
            };
            MemberRootMenus[nodeAddr] = item;
            return item;
        }

        /// <summary>
        /// Creates a submenu item from a GuiObject node and passes its IsVisible and IsEnabled
        /// texts through unchanged. For '&amp;' references, the node passed in is the resolved
        /// target carrying the copied overrides.
        /// </summary>
        private ParameterMenuItem CreateParameterMenuItem(XmlNode xEntry, Member memberConfig)
        {
            var objectId = XmlHelper.GetValue(xEntry, "ns0:ObjectId");
            var IsEnabled = XmlHelper.GetValue(xEntry, "ns0:IsEnabled");
            var IsVisible = XmlHelper.GetValue(xEntry, "ns0:IsVisible");

            ParameterMenuItem item = new ParameterMenuItem(memberConfig, objectId, IsVisible, IsEnabled)
            {
                LabelKey = objectId,
                IsPlaceholder = false
            };

            return item;
        }

        /// <summary>
        /// Matches on each item's own NodeAddr rather than on the dictionary key, so an item left
        /// under an older key after ReplaceAt is still found by its current address. Returns null
        /// when nothing matches.
        /// </summary>
        public static ParameterMenuItem GetMemberMenuByNodeAddr(uint nodeAddr)
        {
            foreach (var rootItem in MemberRootMenus.Values)
            {
                var root = rootItem;
                if (root != null && root.NodeAddr == nodeAddr)
                    return root;
            }

            return null;
        }
        /// <summary>
        /// Resolves the parameter object for a GuiObject after stripping '*' from its ObjectId.
        /// Without a member configuration it returns null. A parameter not yet present is first
        /// registered in the device model for the member's instance, then fetched with Get.
        /// </summary>
        private Parameter CreateParameterItem(XmlNode xEntry, DeviceMemberInfo memberInfo, Member memberConfig)
        {
            var objectId = XmlHelper.GetValue(xEntry, "ns0:ObjectId")?.Replace("*", "");
            if (memberConfig == null)
            {
                return null;
            }
            else
            {
                if (!memberConfig.Exists(objectId))
                {
                    DeviceModel.Instance.DeviceParameters.AddParamObject(objectId, memberConfig.InstanceId);
                }

                return memberConfig.Get(objectId);
            }
        }

        /// <summary>
        /// Clears the root menu and the static registry together; otherwise GetMemberMenuByNodeAddr
        /// would still return items that are no longer in the menu.
        /// </summary>
        public void RemoveAll()
        {
            RootMenu.Items.Clear();
            MemberRootMenus.Clear();
        }

        /// <summary>
        /// Detaches the member's root item from its parent, or from RootMenu when it has none, then
        /// unregisters it; an unknown address does nothing.
        /// </summary>
        public void RemoveMember(uint nodeAddr)
        {
            if (MemberRootMenus != null && MemberRootMenus.ContainsKey(nodeAddr))
            {
                var parent = MemberRootMenus[nodeAddr].Parent;
                if (parent != null)
                    parent.Items.Remove(MemberRootMenus[nodeAddr]);
                else
                    RootMenu.Items.Remove(MemberRootMenus[nodeAddr]);
                MemberRootMenus.Remove(nodeAddr);
            }
        }

        /// <summary>
        /// Returns null without changing the menu when the member's parent has no menu yet or the
        /// member cannot be expanded.
        /// </summary>
        public ParameterMenuItem AddMember(string deviceClass, DeviceMemberInfo memberInfo, uint nodeAddr, int instanceId)
        {
            var parentMember = DeviceModel.Instance.DeviceParameters.GetParentMemberByNodeAddr(nodeAddr);
            ParameterMenuItem parentMenu = null;

            //Untermenü auflösen
            if (parentMember != null)
            {
                // A child member must hang under its parent's menu, so expansion stops if that
                // menu has not been built yet.
                parentMenu = GetMemberMenuByNodeAddr(parentMember.NodeAddress);
                if (parentMenu == null) return null;
            }

            // Looked up before CreateMemberMenu, because building the new tree overwrites
            // MemberRootMenus[nodeAddr] and the old item, for example a placeholder, would
            // otherwise be lost.
            var sourceMenu = GetMemberMenuByNodeAddr(nodeAddr);

            // -1 when the old item is absent or is not a direct entry of RootMenu.
            var sourcePosition = RootMenu.Items.IndexOf(sourceMenu);

            var targetMenuTree = CreateMemberMenu(deviceClass, memberInfo, nodeAddr, instanceId);

            if (targetMenuTree == null)
                return null;

            // Under a parent, the old item is detached and the new tree is appended to the
            // parent's menu; the identity check keeps a tree from being added under itself.
            if (parentMenu != null && parentMenu != targetMenuTree)
            {
                if (sourceMenu != null)
                {
                    var parent = sourceMenu.Parent;
                    if(parent != null)
                        parent.Items.Remove(sourceMenu);
                }
                parentMenu.Add(targetMenuTree);
            }
            else if (sourcePosition != -1)
            {
                // Otherwise the new tree takes the old item's slot: a placeholder at index 2 is
                // removed and the member tree is inserted at index 2.
                if (sourceMenu != null)
                {
                    var parent = sourceMenu.Parent;
                    if (parent != null)
                        parent.Items.Remove(sourceMenu);

                    RootMenu.Items.Remove(sourceMenu);
                }
                
                RootMenu.Add(sourcePosition, targetMenuTree);
            }
            else
            {
                // With no earlier item in the root, the tree is appended at the end.
                RootMenu.Add(targetMenuTree);
            }
            
            // Members that can hold children get a handler registered for their class, address and
            // instance.
            if (memberInfo.SupportsChilds)
                MemberChildHandler.AddChildHandler("", memberInfo.ClassId, nodeAddr, instanceId);

            return targetMenuTree;
        }

        /// <summary>
        /// Appends an item, such as one from CreatePlaceholder, to RootMenu and links it back to
        /// RootMenu as its parent.
        /// </summary>
        public ParameterMenuItem AddPlaceHolder(ParameterMenuItem nodeMenuTree)
        {
            RootMenu.Items.Add(nodeMenuTree);
            nodeMenuTree.Parent = RootMenu;
            return nodeMenuTree;
        }

        /// <summary>
        /// Builds the full menu tree for one member and returns its depth-0 item, or null when the
        /// spec has no GuiObject for the member's MenuRootParam.
        /// </summary>
        private ParameterMenuItem CreateMemberMenu(string deviceClass, DeviceMemberInfo memberInfo, uint nodeAddr, int instanceId)
        {
            var parameterMenuList = new List<ParameterMenuItem>();

            // Without a root parameter, addresses whose upper 24 bits are all set become module
            // items and all others become sensor items: 0xFFFFFF03 gives a module, 0x00000103 a
            // sensor.
            if (memberInfo.MenuRootParam == null)
            {
                // Menüeintrag wird nicht über GUI.xml definiert, deshalb wird er hier künstlich hinzu gefügt.
                if ((nodeAddr & 0xFFFFFF00) == 0xFFFFFF00)
                    return CreateModulMenuItem(memberInfo, instanceId, nodeAddr);
                else
                    return CreateSensorMenuItem(memberInfo, instanceId, nodeAddr);
            }

            var todoObjects = new ParameterMenuItem[5];
            // The spec lookup below only serves as an existence check for the member's root
            // GuiObject.
            XmlNode memberPage = null;
            foreach (var guiParent in _menuParentChildHash.Keys)
            {
                if (guiParent == memberInfo.MenuRootParam)
                {
                    memberPage = xml.SelectSingleNode(string.Format("ns0:DataSet/ns0:Gui/ns0:GuiObject[ns0:ObjectId='{0}']", guiParent), XmlHelper.Nsmgr);
                    break;
                }
            }

            if (memberPage == null)
                return null;

            // The work list is shared static state, so each expansion starts by emptying it.
            _todoObjects.Clear();
            // Depth 0 holds the member's own item, chosen by Type. The final _todoObjects[0][0]
            // lookup relies on one of these five types matching.
            if(memberInfo.Type == "Modul" || memberInfo.Type == "STS_Modul" || memberInfo.Type == "Calc")
                _todoObjects[0] = new List<ParameterMenuItem> { CreateModulMenuItem(memberInfo, instanceId, nodeAddr) };

            if (memberInfo.Type == "Sensor" || memberInfo.Type == "Cybezo")
                _todoObjects[0] = new List<ParameterMenuItem> { CreateSensorMenuItem(memberInfo, instanceId, nodeAddr) };

            var memberConfig = DeviceManager.Instance.CurrentDevice.GetMemberConfiguration(instanceId);

            // The depth being expanded; the loop ends at the first depth that has no entry.
            int stackPosition = 0;

            while (_todoObjects.ContainsKey(stackPosition))//Position im Stack
            {
                foreach (var todo in _todoObjects[stackPosition])
                {
                    foreach (var xSubMenu in _menuParentChildHash[todo.GuiObjectId])
                    {
                        var xGuiObject = xSubMenu;
                        var objectId = XmlHelper.GetValue(xGuiObject, "ns0:ObjectId");
                        // Type and Source are read from the listed node before any '&'
                        // replacement. Source is upper-cased, so 'pmv' also matches.
                        var xGuiObjectType = GetGuiObjectType(xGuiObject);
                        var xGuiSource = XmlHelper.GetValue(xGuiObject, "ns0:Source")?.ToUpper();

                        // Entries with any HideOffline value are left out of the built menu.
                        var xselect = XmlHelper.GetValue(xGuiObject, "ns0:HideOffline");
                        if (!string.IsNullOrEmpty(xselect))
                            continue;

                        // A leading '&' marks a reference to a GuiObject defined elsewhere. The
                        // '&' is dropped and the node is looked up by its plain ObjectId anywhere
                        // below DataSet.
                        if (objectId.StartsWith("&"))
                        {
                            objectId = objectId.Replace("&", ""); //Placeholder remove

                            /*
                             * Eigenschaften vom XML-Platzhalter ins Orginal übernehmen 
                             */
                            xGuiObject = xml.SelectSingleNode(string.Format("ns0:DataSet//ns0:Gui/ns0:GuiObject[ns0:ObjectId='{0}']", objectId), XmlHelper.Nsmgr);

                            // References without a matching target are skipped.
                            if (xGuiObject == null)
                                continue;

                            // SetValue changes the loaded XML document itself, so the copied
                            // overrides remain on the target node for any later expansion that
                            // reaches it.
                            if (XmlHelper.GetValue(xSubMenu, "ns0:IsVisible") != null)
                                XmlHelper.SetValue(xGuiObject, "IsVisible", XmlHelper.GetValue(xSubMenu, "ns0:IsVisible"));
                            if (XmlHelper.GetValue(xSubMenu, "ns0:IsEnabled") != null)
                                XmlHelper.SetValue(xGuiObject, "IsEnabled", XmlHelper.GetValue(xSubMenu, "ns0:IsEnabled"));
                        }

                        // Only nodes with both ParameterId and Type count as parameters; every
                        // other node becomes a submenu.
                        if (xGuiObjectType == GuiObjectType.Menu)
                        {
                            var menuItem = CreateParameterMenuItem(xGuiObject, memberConfig);
                                
                            if (menuItem != null)
                            {
                                // Parent is set explicitly because AddMember and RemoveMember use
                                // it to detach items.
                                menuItem.Parent = todo;
                                todo.Add(menuItem);

                                // Collected for the label-pattern subscriptions made after the
                                // tree is built.
                                parameterMenuList.Add(menuItem);
                            }
                        }
                        else if (xGuiObjectType == GuiObjectType.Parameter && xGuiSource == "PMV")
                        {
                            // Only PMV-sourced parameters are attached; a null result means there
                            // is no member configuration.
                            var paramItem = CreateParameterItem(xGuiObject, memberInfo, memberConfig);

                            if (paramItem != null)
                            {
                                todo.Parameters.Add(paramItem);
                            }
                        }
                    }

                    var nextList = new List<ParameterMenuItem>();

                    foreach (var item in todo.Items)
                    {
                        // Only items of exactly type ParameterMenuItem are queued for further
                        // expansion; items of derived types are not.
                        if(item.GetType() == typeof (ParameterMenuItem))
                            nextList.Add(item);
                    }
                    // Queued one level deeper, so the tree is built breadth first: all depth-1
                    // submenus, then their children, and so on.
                    AddToHash(_todoObjects, stackPosition + 1, nextList );
                }
                stackPosition++;
            }
            foreach (  var menu in parameterMenuList )
            {
                // Menus whose label yields a pattern subscribe Parameters_PropertyChanged to the
                // matching parameter's PropertyChanged. Menus with no pattern or no matching
                // parameter are skipped.
                var pattern = menu.LabelPattern();
                if (pattern == null)
                    continue;

                var pmvid = memberConfig.GetByParameterId(pattern);

                if( pmvid != null )
                    pmvid.PropertyChanged += menu.Parameters_PropertyChanged;

            }
            // The depth-0 item is the tree root, and its NodeAddr is set again before it is
            // returned.
            var memberItem = _todoObjects[0][0];
            memberItem.NodeAddr = nodeAddr;

            return memberItem;
        }

        /// <summary>
        /// Erzeugt eine Hash-Tabelle: Vater => [Kinder]
        /// daruter sind aber auch Verweise auf andere Bereiche mit "&"
        /// diese liegen auch hier, wobei diese zum Teil nochmals ersetzt
        /// werden beim instanzieren
        /// </summary>
        private Dictionary<string, List<XmlNode>> CreateMenuParentChildHash(XmlNode xGui, string search)
        {
            //Statt Stapel nehme ich zum Teil den letzten Wert.
            //StackLevel = (Zeit-Zustand)die letzte Ebenne
            //Ich nehme nur zwischen letzt, diese Aktuell und dann die Nächst (Akt-1, Akt+1)
            //Ziel ist es somit Tiefe zu erkennen
            var StackLevel = new string[10];
            var StackPosition = 0;
            var root = "root";
            StackLevel[0] = root;
            var hash = new Dictionary<string, List<XmlNode>> {{ root, new List<XmlNode>() }};
            var dLock = DeviceModel.Instance.DeviceParameters.DeviceAccessLock;
            var dFav = DeviceModel.Instance.DeviceParameters.DeviceAccessFav;
            var xPage = XmlHelper.SelectNodes(xGui, search);

            // StackLevel[n] holds the latest ObjectId seen at level n, so a level-n entry's parent
            // is StackLevel[n-1]. Trace with levels A1, B2, C2, D1, E2: A goes under root, B and C
            // under A, D under root, E under D.
            foreach (XmlNode x in xPage)
            {
                var objectId = XmlHelper.GetValue(x, "ns0:ObjectId");
                var level = XmlHelper.GetValue(x, "ns0:Label/@Level");

                // Entries without a Level or an ObjectId are not placed in the map.
                if (level == null)
                    continue;

                if (string.IsNullOrEmpty(objectId))
                    continue;

                // int.Parse throws on a non-numeric Level; levels are expected to run from 1 to 9
                // to fit StackLevel.
                var labelLevel = int.Parse(level);
                // Going up a level, the parent is re-read from the stack. On the same level, root
                // stays unchanged because siblings share a parent.
                if (labelLevel < StackPosition)
                    root = StackLevel[labelLevel - 1];

                // Going down a level, the latest entry at the level above becomes the parent.
                if (labelLevel > StackPosition)
                {
                    root = StackLevel[labelLevel - 1];
                    StackPosition = labelLevel;
                    StackLevel[labelLevel] = objectId;
                }


                StackPosition = labelLevel;
                StackLevel[labelLevel] = objectId;

                // Every object gets its own child list, possibly empty, keyed by its raw ObjectId
                // including any '&' or '*'.
                if (!hash.ContainsKey(objectId))
                {
                    hash.Add(objectId, new List<XmlNode>());
                }
                // root is null when the level above was never filled, for example a first level-3
                // entry directly after a level-1 entry; such an entry gets no parent.
                if (root != null)
                    hash[root].Add(x);
            }

            // This pass reads the field xml rather than xGui, so xml must be assigned before this
            // method runs, as both load methods do. The tables are cleared first so that a reload
            // keeps no old entries.
            GuiParam.Clear();
            PmvParam.Clear();
            dFav.Clear();
            dLock.Clear();
            var xGuiObject = XmlHelper.SelectNodes(xml,
                string.Format("ns0:DataSet/ns0:Gui/ns0:GuiObject"));

            foreach (XmlNode x in xGuiObject)
            {
                var guip = new GuiParameter
                {
                    ObjId = XmlHelper.GetValue(x, "ns0:ObjectId")?.Replace("*", "").Replace("&", "").Replace("%", ""),
                    ParamId = XmlHelper.GetValue(x, "ns0:ParameterId")?.Replace("*", ""),
                };

                var class_id=XmlHelper.GetValue(x, "ns0:Class");
                var xlock = XmlHelper.GetValue(x, "ns0:Lock");
                var xfav = XmlHelper.GetValue(x, "ns0:Fav");
                if (guip.ParamId != null)
                {
                    guip.IsParameter = true;
                    PmvParam.Add(guip.ParamId);
                }

                guip.Source = XmlHelper.GetValue(x, "ns0:Source");
                guip.Range = XmlHelper.GetValue(x, "ns0:Range")?.Replace("*", "");
                guip.Callback = XmlHelper.GetValue(x, "ns0:Event-Callback")?.Replace("\r\n", "");
                guip.Type = XmlHelper.GetValue(x, "ns0:Type");
                guip.Attribute = XmlHelper.GetValue(x, "ns0:Attribute");
                guip.IsEnabled = XmlHelper.GetValue(x, "ns0:IsEnabled"); 
                guip.IsVisible = XmlHelper.GetValue(x, "ns0:IsVisible");
                // For parameters, IsEnabled is folded into IsVisible and then cleared. IsVisible
                // 'a' with IsEnabled 'b' becomes '(a) && (b)', and an empty IsVisible simply takes
                // 'b'.
                if (guip.IsParameter && !string.IsNullOrEmpty(guip.IsEnabled))
                {
                    if (string.IsNullOrEmpty(guip.IsVisible))
                    {
                        guip.IsVisible = guip.IsEnabled;
                    }
                    else
                    {
                        guip.IsVisible = "(" +guip.IsVisible + ") && (" + guip.IsEnabled + ")";
                    }

                    guip.IsEnabled = null;
                }

                // Entries without an ObjectId have already been added to PmvParam but are left out
                // of the tables below.
                if (guip.ObjId == null)
                    continue;

                // Lock and favourite entries need a Class value and are recorded with the combined
                // visibility expression.
                if ((class_id != null) && (xlock != null))
                    dLock.Add(guip.ObjId.Replace("&", ""), class_id,  xlock, guip.IsVisible);
                if ((class_id != null) && (xfav != null))
                    dFav.Add(guip.ObjId.Replace("&", ""), class_id, xfav, guip.IsVisible);
                
                // For duplicate ObjectIds the first entry stays, and later non-null IsVisible or
                // IsEnabled values overwrite its flags.
                if(!GuiParam.ContainsKey(guip.ObjId))
                    GuiParam.Add(guip.ObjId, guip);
                else
                {
                    if (guip.IsVisible != null)
                        GuiParam[guip.ObjId].IsVisible = guip.IsVisible;
                    if (guip.IsEnabled != null)
                        GuiParam[guip.ObjId].IsEnabled = guip.IsEnabled;
                }
            }
            return hash;
        }
        /// <summary>
        /// GetGuiObjectType produces only Menu or Parameter.
        /// </summary>
        public enum GuiObjectType { Menu, Parameter, Label, Button, Group };

        /// <summary>
        /// A node is a Parameter only when it has both ParameterId and Type; all others, including
        /// labels, buttons and groups, count as Menu.
        /// </summary>
        public static GuiObjectType GetGuiObjectType(XmlNode xGuiObject)
        {
            var xParameter = XmlHelper.GetValue(xGuiObject, "ns0:ParameterId");
            var xType = XmlHelper.GetValue(xGuiObject, "ns0:Type");

            return xParameter == null || xType == null ? GuiObjectType.Menu : GuiObjectType.Parameter;

        }
        #endregion

        /// <summary>
        /// Moves a member tree to a new node address and puts it at sourcePosition in RootMenu,
        /// replacing the item there. Model members and the registry are updated to the new
        /// addresses; registry entries under the old addresses are not removed. sourcePosition must
        /// be a valid index of RootMenu.Items.
        /// </summary>
        public void ReplaceAt(int sourcePosition, uint targetNodeAddr, ParameterMenuItem targetItem)
        {
            //Neue Adresse für jedes des Parameters
            foreach (var childItem in targetItem.Items)
            {
                // Direct children keep their upper 24 bits and take the target's low byte: child
                // 0x00001203 with target 0xFFFFFF07 becomes 0x00001207. Deeper items keep their
                // NodeAddr.
                childItem.NodeAddr = (childItem.NodeAddr & 0xFFFFFF00) + (targetNodeAddr & 0xFF);
                childItem.NodeText = MeasValueEnumerationProvider.GetNodeText(childItem.NodeAddr);
                // The children's model members must exist here; only the target's member is
                // checked for null below.
                DeviceModel.Instance.DeviceParameters.GetMember(childItem.InstanceId).NodeAddress = childItem.NodeAddr;
                MemberRootMenus[childItem.NodeAddr] = childItem;
            }

            targetItem.NodeAddr = targetNodeAddr;
            targetItem.NodeText = MeasValueEnumerationProvider.GetNodeText(targetItem.NodeAddr);
            if (DeviceModel.Instance.DeviceParameters.GetMember(targetItem.InstanceId)!=null)
                DeviceModel.Instance.DeviceParameters.GetMember(targetItem.InstanceId).NodeAddress = targetItem.NodeAddr;

            MemberRootMenus[targetNodeAddr] = targetItem;

            RootMenu.Items.RemoveAt(sourcePosition);
            RootMenu.Items.Insert(sourcePosition, targetItem);

            targetItem.Parent = RootMenu;
        }

    }
}
