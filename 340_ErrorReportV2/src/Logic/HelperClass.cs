/*
 * Converts System.Drawing bitmaps into WPF image objects by encoding each bitmap into a memory
 * stream and decoding that stream with BitmapImage. The two methods differ only in the
 * intermediate format, BMP or PNG, and in the declared return type. Both log and return null on
 * any failure.
 */
using log4net;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ErrorReportV2.Logic
{
    public static class HelperClass
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            try
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                    memory.Position = 0;

                    BitmapImage bitmapimage = new BitmapImage();
                    bitmapimage.BeginInit();
                    bitmapimage.StreamSource = memory;
                    // BitmapCacheOption.OnLoad makes EndInit decode the whole stream at once. That
                    // lets the MemoryStream be disposed when the using block ends while the
                    // returned image stays usable.
                    bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapimage.EndInit();
                    return bitmapimage;
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed bitmap to BitmapImage conversion, {e}");
            }

            return null;
        }

        /// <summary>
        /// Same steps as BitmapToBitmapImage, but with PNG as the intermediate encoding. The result
        /// is typed as ImageSource, the base type that WPF Image controls take.
        /// </summary>
        public static System.Windows.Media.ImageSource ConvertBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            try
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                    memory.Position = 0;

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memory;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();

                    return bitmapImage;
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed bitmap to BitmapImage conversion, {e}");
            }

            return null;
        }
    }
}
