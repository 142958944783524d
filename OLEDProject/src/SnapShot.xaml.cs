/*
 * Picks a 256×64 piece of the screen with the mouse. The constructor captures the whole primary
 * screen at its physical pixel size. Each mouse move copies the region whose top-left corner is
 * under the pointer into result and shows it. Escape or a right click clears result and closes.
 * Enter, Space or another click closes and keeps the last region.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Media;

namespace OLEDProject
{
    /// <summary>
    /// SnapShot.xaml 的互動邏輯
    /// </summary>
    public partial class SnapShot : Window
    {
        /// <summary>
        /// Ratios from WPF device-independent units to physical pixels, set in CopyScreen.
        /// </summary>
        double x_ratio;
        double y_ratio;

        Rectangle srcRect;
        Rectangle destRect;
        System.Drawing.Bitmap screenBmp;

        /// <summary>
        /// The last 256×64 crop, or null if the pick was cancelled; each new crop disposes the
        /// previous one.
        /// </summary>
        public System.Drawing.Bitmap result;

        [DllImport("User32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("User32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);


        /// <summary>
        /// showing captured image
        /// </summary>
        public void ShowImage(System.Windows.Point loc)
        {
            // loc is already in physical pixels, so srcRect moves and destRect stays at the bitmap
            // origin. Past the right or bottom edge, the part outside the capture is not drawn.
            srcRect.X = (int)loc.X;
            srcRect.Y = (int)loc.Y;
            result?.Dispose();
            result = new System.Drawing.Bitmap(256, 64);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result);
            g.DrawImage(screenBmp, destRect, srcRect, System.Drawing.GraphicsUnit.Pixel);
            g.Dispose();
            image.Source = Utility.BitmapToImageSource(result);
        }
       
        public SnapShot()
        {
            // GetDeviceCaps with DESKTOPHORZRES and DESKTOPVERTRES gives the full physical
            // resolution, which can differ from the WPF size under display scaling.
            IntPtr hdc = GetDC(IntPtr.Zero);
            const int DESKTOPVERTRES = 117;
            const int DESKTOPHORZRES = 118;
            int width = GetDeviceCaps(hdc, DESKTOPHORZRES);
            int height = GetDeviceCaps(hdc, DESKTOPVERTRES);
            ReleaseDC(IntPtr.Zero, hdc);
            CopyScreen(width, height);

            srcRect = new Rectangle(0, 0, 256, 64);
            destRect = new Rectangle(0, 0, 256, 64);

            InitializeComponent();
        }


        private void CopyScreen(int width, int height)
        {
            // Example: 2880 physical pixels over 1920 units gives 1.5, so a pointer at x = 100
            // reads from pixel 150.
            x_ratio = width / SystemParameters.PrimaryScreenWidth;
            y_ratio = height / SystemParameters.PrimaryScreenHeight;

            screenBmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(screenBmp);
            // The capture is made once, before the window is created, so the picker window itself
            // does not appear in the image.
            g.CopyFromScreen(0, 0, 0, 0, screenBmp.Size);
            g.Dispose();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Point point = new System.Windows.Point((e.GetPosition(this).X) * x_ratio, (e.GetPosition(this).Y) * y_ratio);
            ShowImage(point);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                result = null;
                Close();
            }
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                Close();
            }
        }

        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            result = null;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }

}
