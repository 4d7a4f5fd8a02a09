/*
 * A floating box window that drags from anywhere a mouse press is wired to MoveWindow and locks
 * its height to its width and the number of visible children in LayoutRoot. Each layout pass
 * removes collapsed children, then hides the window when none are visible or recomputes its
 * height. Closing hides the window, empties it and restores its width.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;

namespace Landezo.Windows
{
    public partial class MeasValueBoxWindow : Window
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SendMessage(System.IntPtr hWnd, int msg, int wParam, int lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        public const int WmNclbuttondown = 0x00A1;
        public const int HtCaption = 0x0002;

        public MeasValueBoxWindow()
        {
            InitializeComponent();
        }

        public void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            // Mouse capture is released first so that Windows can take over the drag; the message
            // then makes it treat the press as a press on the title bar.
            ReleaseCapture();
            SendMessage(new WindowInteropHelper(this).Handle, WmNclbuttondown, HtCaption, 0);
        }

        public int VisibleChildrenCount
        {
            get
            {
                int visibleChildren = 0;
                foreach (UIElement child in LayoutRoot.Children)
                    if (child.Visibility == Visibility.Visible)
                        visibleChildren++;

                return visibleChildren;
            }
        }

        public void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // With no visible children the size is left as it is.
            if (VisibleChildrenCount < 1) return;

            double SetHeight;
            // A null argument comes from LayoutRoot_LayoutUpdated; a real height-only resize
            // returns unchanged.
            if (e != null)
            {
                if (e.HeightChanged && e.WidthChanged)
                    MinHeight = MaxHeight = SetHeight = 40 + Width * 0.2 * VisibleChildrenCount;
                else if (e.WidthChanged)
                    MinHeight = MaxHeight = SetHeight = 40 + Width * 0.2 * VisibleChildrenCount;
                else
                    return;
            }
            else
            {
                // For example, width 450 with two visible children gives 40 + 450 × 0.2 × 2 = 220,
                // pinned by setting MinHeight and MaxHeight to it.
                MinHeight = SetHeight = MaxHeight = 40 + Width * 0.2 * VisibleChildrenCount;
                Height = SetHeight;
            }
        }

        private void LayoutRoot_LayoutUpdated(object sender, System.EventArgs e)
        {


            // Going backwards keeps the indexes still to be checked valid after each removal.
            for (int i = LayoutRoot.Children.Count - 1; i >= 0; i--)
            {
                var child = LayoutRoot.Children[i];
                if (child.Visibility == Visibility.Collapsed)
                    LayoutRoot.Children.Remove(child);
            }


            if (VisibleChildrenCount == 0)
            {
                Visibility = Visibility.Collapsed;
            }
            else
                Window_SizeChanged(this, null);
        }

        private void WindowCloseBt_Click(object sender, RoutedEventArgs e)
        {
            Visibility = System.Windows.Visibility.Collapsed;
            LayoutRoot.Children.Clear();
            // The width goes back to 450 for the next time the box is shown.
            Width = 450;
        }
    }
}
