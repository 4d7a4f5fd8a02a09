/*
 * A tab item that finds its own position by scanning its parent TabControl's Items, and IsFirstTab
 * and IsLastTab come from that index. With no TabControl parent, or when the item is not found,
 * the index is −1 and both flags are false; in a TabControl with four tabs, the tab at index 3 is
 * the last one.
 */
using System.Windows.Controls;
using System;

namespace Landezo.Controls
{
    class TabItemEx : TabItem
    {
        public string NormalIcon { get; set; }
        public string SelectedIcon { get; set; }
        public bool IsFirstTab { get { if (TabControlIndex == 0) return true; else return false; } }
        public bool IsLastTab
        {
            get
            {
                TabControl t = this.Parent as TabControl;
                if (t == null) return false;
                else if (TabControlIndex == t.Items.Count - 1) return true; else return false;
            }
        }

        /// <summary>
        /// Return the current Index of the tab control, starting at zero. Index is needed to reference via commands
        /// </summary>
        public int TabControlIndex
        {
            get
            {
                TabControl tabControl = this.Parent as TabControl;
                if (tabControl == null) return -1;
                for (int i = 0; i < tabControl.Items.Count; i++)
                {
                    if (this.Equals(tabControl.Items[i]))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }
    }
}
