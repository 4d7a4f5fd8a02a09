/*
 * Turns a SensoFace rating into the matching face image. Bad, Neutral and Good each get their own
 * picture, and Unknown gets an empty one. Any other input, or a failure while building the image,
 * yields a Uri to the empty picture instead of an image; only failures are traced. ConvertBack is
 * not supported.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using static Landezo.Types.PortavoDeviceTypes;

namespace Landezo.BindingConverter
{
    public class SensoFaceToSensoFaceImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value is SensoFace senso)
                {
                    // Each call builds a fresh image, and the Uri chosen below takes effect when
                    // EndInit runs.
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                    // A SensoFace value outside these four cases leaves UriSource unset. EndInit
                    // then throws, and the catch falls back to the empty-picture Uri.
                    switch (senso)
                    {
                        case SensoFace.Bad:
                            image.UriSource = new Uri("/Images/SensoFaceBad.png", UriKind.RelativeOrAbsolute);
                            break;
                        case SensoFace.Neutral:
                            image.UriSource = new Uri("/Images/SensoFaceMedium.png", UriKind.RelativeOrAbsolute);
                            break;
                        case SensoFace.Good:
                            image.UriSource = new Uri("/Images/SensoFaceGood.png", UriKind.RelativeOrAbsolute);
                            break;
                        case SensoFace.Unknown:
                            image.UriSource = new Uri("/Images/Empty.png", UriKind.RelativeOrAbsolute);
                            break;
                    }

                    image.EndInit();
                    return image;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message, "ERROR");
            }

            return new Uri("/Images/Empty.png", UriKind.RelativeOrAbsolute);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
