/*
 * Dialog window that ends with a true result from the OK button or Return key, and false from the
 * close button or Escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;

namespace Landezo.Windows
{
  public partial class PrinterPropertiesDialog
  {
    public double MinValue { get; set; }
    public double MaxValue { get; set; }
    public float ConstraintMinValue { get; set; }
    public float ConstraintMaxValue { get; set; }
    public IValueConverter Converter { get; set; }
    public string ConverterParameter { get; set; }

    public PrinterPropertiesDialog()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Keys reuse the button handler by passing the matching button as sender; it never reads the
    /// null event args.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
        CloseBt_Click(CloseBt, null);
      if (e.Key == Key.Return)
        CloseBt_Click(OkBt, null);
    }

    private void CloseBt_Click(object sender, RoutedEventArgs e)
    {
      // Any sender other than OkBt yields false, and DialogResult is set only while the window is
      // visible.
      if (sender.Equals(OkBt))
        { if (IsVisible) DialogResult = true; }
      else
        { if (IsVisible) DialogResult = false; }
      Close();
    }
  }
}
