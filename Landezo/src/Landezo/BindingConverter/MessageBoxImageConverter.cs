/*
 * Replaces a message box's built-in 48-pixel icon frame with the application's own icon image. The
 * icon is chosen by how the frame decoder's text ends, and Information is used when none of the
 * four names matches. Values that are not a BitmapFrame pass through unchanged, and ConvertBack is
 * not supported.
 */
using System;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    using System;
    using System.Windows;
    using System.Windows.Media.Imaging;

    public class MessageBoxImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            BitmapFrame frame = value as BitmapFrame;
            if (frame == null) return value;

            string res = "/Images/MessageBoxIcons/Information.png";
            if (frame.Decoder.ToString().EndsWith("Error48.png"))
            {
                res = "/Images/MessageBoxIcons/Error.png";
            }
            else if (frame.Decoder.ToString().EndsWith("Information48.png"))
            {
                res = "/Images/MessageBoxIcons/Information.png";
            }
            else if (frame.Decoder.ToString().EndsWith("Question48.png"))
            {
                res = "/Images/MessageBoxIcons/Question.png";
            }
            else if (frame.Decoder.ToString().EndsWith("Warning48.png"))
            {
                res = "/Images/MessageBoxIcons/Warning.png";
            }
            // Each call builds a new BitmapImage, and its options and source are set between
            // BeginInit and EndInit.
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            image.UriSource = new Uri(res, UriKind.RelativeOrAbsolute);           
            image.EndInit();      
            
            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
