/*
 * Builds an image file-dialog filter from a fixed list of extensions and converts colors between
 * System.Drawing and WPF, copying alpha, red, green and blue one for one.
 */
using System;
using System.Windows.Media;
using System.Drawing;
using System.Text;

namespace Welralix.Cayra.Model
{
    public static class ImageTools
    {
        private static readonly string [] imageExtensions = ".bmp|.gif|.jpg|.jpeg|.png|.tif|.tiff|.rle|.ico".Split('|');
        /// <summary>
        /// Each extension becomes "*" + extension + ";", so the result reads "Image files
        /// (*.bmp;*.gif;…;*.ico;) |" followed by the same pattern. The text before the bar is the
        /// label, and the text after it is the pattern the file dialog matches.
        /// </summary>
        public static string GetImageExtensionFilter()
        {
            StringBuilder sb = new StringBuilder("Image files ");
            string s = ConcatStringArray(imageExtensions, "*", ";");
            sb.Append("(");
            sb.Append(s);
            sb.Append(") |");
            sb.Append(s);

            return sb.ToString();
        }     
        private static String ConcatStringArray(string[] array, String prefix, String suffix)
        {
            StringBuilder result = new StringBuilder();
            foreach (var item in array)
                result.Append(prefix + item + suffix);

            return result.ToString();
        }



        #region Convert colors
        
        public static System.Windows.Media.Color ConvertColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static System.Drawing.Color ConvertColor(System.Windows.Media.Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        #endregion
    }
}
