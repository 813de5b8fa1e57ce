using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO;
using System.Drawing.Imaging;

namespace Welralix.Cayra
{
    /// <summary>
    /// Turns an image stream into a BitmapImage for binding; any other value yields an empty
    /// BitmapImage.
    /// </summary>
    [ValueConversion(typeof(string), typeof(BitmapSource))]
    public class ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            BitmapImage image = new BitmapImage();

            // value is a stream
            if (value != null && value is Stream)
            {
                // A stream the drawing library cannot read as an image throws ArgumentException,
                // and an empty BitmapImage is returned.
                try
                {
                    System.Drawing.Image img = System.Drawing.Image.FromStream((Stream)value);
                    MemoryStream stream = new MemoryStream();
                    // Re-encodes the image as PNG into memory, so the bitmap is decoded from a
                    // known format; the stream is rewound so the decoder reads it from the start.
                    img.Save(stream, ImageFormat.Png);
                    img.Dispose();
                    stream.Position = 0;

                    image.SourceRect = new System.Windows.Int32Rect(0, 0, 100, 100);
                    image.BeginInit();
                    image.StreamSource = stream;
                    image.EndInit();

                }
                catch (System.ArgumentException) { }
            }
            return image;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            // One-way binding only.
            throw new NotSupportedException();
        }
    }
}
