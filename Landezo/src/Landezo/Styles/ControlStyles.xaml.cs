/*
 * Marks each mouse wheel event it receives as handled, so the event routes no further.
 */
using System.Windows;
using System.Windows.Input;

namespace Landezo.Styles
{
    /// <summary>
    /// Controls xaml style defaults
    /// </summary>
    public partial class ControlStyles
    {

        protected void MouseWheelSuppression(object sender, MouseWheelEventArgs ev)
        {
            ev.Handled = true;
        }
    }
}
