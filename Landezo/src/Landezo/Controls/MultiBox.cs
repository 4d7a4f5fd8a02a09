/*
 * A ComboBox with a count badge, where the Count dependency property drives CountString: a
 * positive count becomes its decimal text, and zero or a negative count becomes an empty string.
 * The CountString and ImageVisibility dependency-property callbacks copy each new value into plain
 * CLR properties of the same names, which is what reads of those properties return. Image has no
 * dependency property and changes only through its setter.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Landezo.Controls
{
	public class MultiBox : ComboBox
	{
        #region Dependency properties

        public static readonly DependencyProperty CountProperty =
            DependencyProperty.Register("Count", typeof(int), typeof(MultiBox),
                new FrameworkPropertyMetadata(
                    0,
                    new PropertyChangedCallback(OnCountChanged)
                    ));

        public static readonly DependencyProperty CountStringProperty =
            DependencyProperty.Register("CountString", typeof(string), typeof(MultiBox),
                new FrameworkPropertyMetadata(
                    "",
                    new PropertyChangedCallback(OnCountStringChanged)
                    ));

        public static readonly DependencyProperty ImageVisibilityProperty =
            DependencyProperty.Register("ImageVisibility", typeof(Visibility), typeof(MultiBox),
                new FrameworkPropertyMetadata(
                    Visibility.Visible,
                    new PropertyChangedCallback(OnImageVisibilityChanged)
                    ));

        #endregion

        // Setter and getter
        public int Count
        {
            get { return (int)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }
        /// <summary>
        /// Setting this CLR property directly does not change CountStringProperty.
        /// </summary>
        public string CountString { get; set; }
        public Visibility ImageVisibility { get; set; }
        public Uri Image { get; set; }
        
        private static void OnCountChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MultiBox mc = o as MultiBox;
            if (mc == null) return;
            int o1 = (int)e.NewValue;
            // For example, Count 3 gives "3" and Count 0 gives ""; the change then flows through
            // OnCountStringChanged.
            mc.SetValue(CountStringProperty, o1 > 0 ? o1.ToString() : "");
        }

        private static void OnCountStringChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MultiBox mc = o as MultiBox;
            if (mc == null) return;
            string o1 = (string)e.NewValue;
            mc.CountString = o1;
        }

        private static void OnImageVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MultiBox mc = o as MultiBox;
            if (mc == null) return;
            Visibility o1 = (Visibility)e.NewValue;
            mc.ImageVisibility = o1;
        }
    }
}
