/*
 * Converts images between System.Drawing (GDI+) bitmaps and WPF image types, and resizes a bitmap
 * into a fixed canvas. Most conversions encode the image as BMP into a memory stream and decode it
 * on the other side. ConvertBitmap instead goes through a GDI bitmap handle and frees it
 * afterward. The methods are static and share no state.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Interop;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OLEDProject
{
    class Utility
    {
        /// <summary>
        /// With CacheOption OnLoad the pixels are decoded during EndInit, so the result still works
        /// after the using block disposes the stream.
        /// </summary>
        public static BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public static BitmapSource ConvertBitmap(Bitmap source)
        {
            // The GDI bitmap is copied into the source, then deleted.
            IntPtr hbitmap = source.GetHbitmap();
            BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                          hbitmap,
                          IntPtr.Zero,
                          Int32Rect.Empty,
                          BitmapSizeOptions.FromEmptyOptions());
            // GetHbitmap creates a new GDI object that the garbage collector does not free, so it
            // must be deleted here.
            DeleteObject(hbitmap);
            return bitmapSource;
        }

        public static Bitmap BitmapFromSource(BitmapSource bitmapsource)
        {
            Bitmap bitmap;
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapsource));
                enc.Save(outStream);
                // Copied, so the bitmap does not need the stream after it is disposed.
                using (Bitmap streamed = new Bitmap(outStream))
                    bitmap = new Bitmap(streamed);
            }
            return bitmap;
        }

        /// <summary>
        /// 調整圖示大小
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="keep_ratio"></param>
        /// <returns></returns>
        public static Bitmap ResizeImage(System.Drawing.Image image, int width, int height, bool keep_ratio = false)
        {
            // sourceX and sourceY are the offsets of the drawn image inside the width × height
            // canvas.
            int newWidth, newHeight, sourceX, sourceY;

            /* only reset if need keep ratio */
            if (keep_ratio)
            {
                float _w = (float)image.Width / (float)width;
                float _h = (float)image.Height / (float)height;

                // The larger ratio sets the scale, so the whole image fits and is centred.
                // Example: 200×100 into 256×64 gives _w 0.78 and _h 1.56. The image is drawn
                // 128×64 at x = 64. A 512×64 image gives _w 2 and _h 1, and is drawn 256×32 at y =
                // 16.
                if (_w > _h)
                {
                    sourceX = 0;
                    sourceY = (height - (int)(image.Height / _w)) / 2;
                    newWidth = width;
                    newHeight = (int)(image.Height / _w);
                }
                else
                {
                    sourceX = (width - (int)(image.Width / _h)) / 2;
                    sourceY = 0;
                    newWidth = (int)(image.Width / _h);
                    newHeight = height;
                }
            }
            else
            {
                sourceX = sourceY = 0;
                newWidth = width;
                newHeight = height;
            }

            Rectangle destRect = new Rectangle(sourceX, sourceY, newWidth, newHeight);
            // The canvas is always the requested size; with keep_ratio the margins keep the
            // bitmap's initial contents.
            System.Drawing.Bitmap destImage = new System.Drawing.Bitmap(width, height);
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (System.Drawing.Imaging.ImageAttributes wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Clamp keeps bicubic sampling at the borders from blending in wrapped pixels
                    // from the other side.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.Clamp);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// WPF image轉成普通Image
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public static System.Drawing.Image ConvertWpfImageToImage(System.Windows.Controls.Image image)
        {
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            // The stream is left open because Image.FromStream needs it for the lifetime of the
            // image.
            MemoryStream ms = new MemoryStream();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)image.Source));
            encoder.Save(ms);
            ms.Position = 0;
            System.Drawing.Image ig = System.Drawing.Image.FromStream(ms);

            return ig;
        }

        /// <summary>
        /// Image轉換成WPF image
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public static System.Windows.Controls.Image ConvertImageToWpfImage(System.Drawing.Image image)
        {
            using (Bitmap bitmap = new Bitmap(image))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    // The bytes are copied into a new stream because ms is disposed on return and
                    // BitmapImage may decode later.
                    bitmapImage.StreamSource = new MemoryStream(ms.ToArray());
                    bitmapImage.EndInit();

                    System.Windows.Controls.Image i = new System.Windows.Controls.Image();
                    i.Source = bitmapImage;

                    return i;
                }
            }
        }
    }
}
