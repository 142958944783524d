/*
 * Shows a small always-refreshing panel of CPU temperature, clock, load, power and memory read
 * from a shared Computer object. A one-second DispatcherTimer started in the constructor drives
 * the refresh. When the window loads it moves to the bottom-right corner of the screen work area.
 * Closing stops the timer and sets the public closed flag for the owner to check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OLEDProject
{
    /// <summary>
    /// SmallWindow.xaml 的互動邏輯
    /// </summary>
    public partial class SmallWindow : Window
    {
        Computer computer;
        DispatcherTimer cpuTimer;
        public bool closed;

        /// <summary>
        /// The Left and Top set here are replaced in smallwindow_Loaded once the window's size is
        /// known.
        /// </summary>
        public SmallWindow(ref Computer cp)
        {
            InitializeComponent();
            computer = cp;
            Left = 1050;
            Top = 750;
            cpuTimer = new DispatcherTimer();
            cpuTimer.Interval = new TimeSpan(0, 0, 1);
            cpuTimer.Tick += new EventHandler(this.CpuTimer_Tick);
            cpuTimer.Start();
            closed = false;
        }

        /// <summary>
        /// 顯示CPU資訊.
        /// </summary>
        private void ShowHardwareInformation()
        {
            // Each label takes the Computer property as it is, with no formatting.
            CPU_temperature.Content = computer.Temperature;
            CPU_Clock.Content = computer.HZ;
            CPU_Load.Content = computer.Load;
            CPU_Power.Content = computer.Power;
            Memory.Content = computer.Memory;
        }

        /// <summary>
        /// Event handler for CPU timer tick.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">An <see cref="EventArgs" /> instance that contains the event data.</param>
        private void CpuTimer_Tick(object sender, EventArgs e)
        {
            this.ShowHardwareInformation();
        }

        /// <summary>
        /// The timer is stopped first so that no tick updates labels of a closed window; closed is
        /// set only through this button.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            cpuTimer.Stop();
            this.Close();
            closed = true;
        }

        private void Display_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void smallwindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Example: with a work area ending at 1920×1040 and a 300×150 window, Left becomes
            // 1620 and Top 890.
            Rect workingRectangle = SystemParameters.WorkArea;
            Left = workingRectangle.Right - this.Width;
            Top = workingRectangle.Bottom - this.Height;
        }
    }
}
