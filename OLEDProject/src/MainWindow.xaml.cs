using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;
using System.Windows.Media;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Brush = System.Windows.Media.Brush;
using System.Configuration;
using System.Linq;



namespace OLEDProject
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened only for non-GIF conversion; its frames are drawn off screen by
        /// RenderBitmapAndCapturePixels, never into a visible element.
        /// </summary>
        private MediaPlayer _mediaPlayer = new MediaPlayer();
        /// <summary>
        /// Seek positions 100 ms apart, filled when the media opens and dequeued one per written
        /// frame; an empty queue ends the conversion.
        /// </summary>
        private Queue<TimeSpan> _positionsToThumbnail = new Queue<TimeSpan>();
        /// <summary>
        /// InitialVideoCapture replaces this instance with a new timer and attaches its Tick
        /// handler, as it also does for videoTimer.
        /// </summary>
        private DispatcherTimer _watchdogTimer = new DispatcherTimer();
        /// <summary>
        /// Shared by GIF conversion and .gav playback; VideoTimer_Tick tells the two apart by the
        /// length of video_buf.
        /// </summary>
        private DispatcherTimer videoTimer = new DispatcherTimer();
        /// <summary>
        /// The tray icon is visible as soon as the window object is created, before the
        /// single-instance check in the constructor runs.
        /// </summary>
        private Forms.NotifyIcon nIcon = new Forms.NotifyIcon
        {
            Icon = Properties.Resources.icon,
            Visible = true
        };
        private Forms.ContextMenu nIconMenu = new Forms.ContextMenu();
        private Forms.MenuItem nIconExitItem = new Forms.MenuItem();
        /// <summary>
        /// One connection object, passed by reference to SpiFlash, ConfigFiles and the Setting
        /// dialog, so all of them use this same connection.
        /// </summary>
        private VcomCommands vcommand;
        private ConfigFiles config;
        private SpiFlash files;
        private DispatcherTimer cpuTimer;
        private DispatcherTimer usbConnectTimer;
        private DispatcherTimer pollingTimer;
        /// <summary>
        /// Sensor readings refreshed by CpuTimer_Tick and passed by reference to SmallWindow.
        /// </summary>
        private Computer computer = null;

        /// <summary>
        /// The 18 LED mode toggles, ordered so that an index is both the two digits ending a
        /// button's name and the mode number sent with ADDM.
        /// </summary>
        private object[] LedMode;
        private object[] slidesRadioBox;
        private object[] textRadioBox;
        private object[] timeRadioBox;
        /// <summary>
        /// Brush strings parallel to LedMode and labelname: the selected mode's label gets its
        /// entry, every other label gets gray #FF8C8C8C.
        /// </summary>
        private object[] modecolor;
        private object[] labelname;

        /// <summary>
        /// Counts polling ticks; at 300 ticks of the two-second pollingTimer, about ten minutes,
        /// the board clock is set from the PC.
        /// </summary>
        private int adjustTime = 0;
        /// <summary>
        /// Base name of the image now in vcommand.frame; SlidesAdd_Click does nothing while it is
        /// null or empty, and it is cleared once the image has been saved to or loaded from slides.
        /// </summary>
        private string currentName;
        private SmallWindow smallWindow;

        /// <summary>
        /// Kept open while the GIF decoder built on it is in use, and closed after the last GIF
        /// frame is converted.
        /// </summary>
        private System.IO.Stream imageStreamSource;
        private GifBitmapDecoder decoder;
        /// <summary>
        /// A 128-byte array marks GIF conversion and holds one encoded row; an array of
        /// frameBufferSize bytes marks .gav playback and holds one whole frame.
        /// </summary>
        private byte[] video_buf;
        private int video_index;
        private int video_count;
        /// <summary>
        /// Full path of the .gav being written; AddGavFile_Click uses it as the dialog's starting
        /// point and then reassigns it to a bare file name.
        /// </summary>
        private string fname;
        System.IO.FileStream video_fs;
        /// <summary>
        /// Inherited attached flag, true from the start of a MediaPlayer conversion until it
        /// completes or fails; HandleMediaPlayerChanged captures frames only while it is set.
        /// </summary>
        public static readonly DependencyProperty ProcessingProperty =
            DependencyProperty.RegisterAttached("Processing", typeof(bool), typeof(MainWindow),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetProcessing(DependencyObject obj)
        {
            return (bool)obj.GetValue(ProcessingProperty);
        }

        public static void SetProcessing(DependencyObject obj, bool value)
        {
            obj.SetValue(ProcessingProperty, value);
        }
        /// <summary>
        /// Two BGRA buffers of one uint per source pixel; CaptureCurrentFrame compares them to
        /// detect that the player has rendered a new frame, and swaps them after each written
        /// frame.
        /// </summary>
        private uint[] framePixels;
        private uint[] previousFramePixels;
        /// <summary>
        /// Expected frame count, the duration in milliseconds divided by 100, used only for the
        /// progress bar.
        /// </summary>
        private int numberFramesToThumbnail;
        /// <summary>
        /// Output .gav stream, opened in ConvertGav_Click and closed when the last frame is written
        /// or the media fails to open.
        /// </summary>
        private System.IO.FileStream convertFs;
        /// <summary>
        /// Set to the source video's path when a MediaPlayer conversion starts.
        /// </summary>
        public string FileName
        {
            get
            {
                return (string)GetValue(FileNameProperty);
            }
            set
            {
                SetValue(FileNameProperty, value);
            }
        }
        public static readonly DependencyProperty FileNameProperty =
        DependencyProperty.Register("FileName", typeof(string), typeof(MainWindow));
        /// <summary>
        /// Exits with code 1 after a balloon notice if another process of the same name is running.
        /// Otherwise it fills the index tables, creates the three timers stopped, and starts either
        /// pollingTimer with SystemLoad when the port is ready or usbConnectTimer to keep retrying.
        /// With one command-line argument the window starts minimized with the tray menu set up.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The list includes this process, so a length above one means an earlier instance is
            // already running.
            String programname = Process.GetCurrentProcess().ProcessName;
            Process[] p = Process.GetProcessesByName(programname);
            if (p.Length > 1)
            {
                nIcon.ShowBalloonTip(3000, "notice", Properties.Resources.notice, Forms.ToolTipIcon.None);
                nIcon.Visible = false;
                nIcon.Dispose();
                System.Environment.Exit(1);
            }
            computer = new Computer();


            LedMode = new object[] { LedModeBtn00, LedModeBtn01, LedModeBtn02, LedModeBtn03, LedModeBtn04, LedModeBtn05, LedModeBtn06, LedModeBtn07, LedModeBtn08,
                                 LedModeBtn09, LedModeBtn10, LedModeBtn11, LedModeBtn12, LedModeBtn13, LedModeBtn14, LedModeBtn15, LedModeBtn16, LedModeBtn17
                                 };
            textRadioBox = new object[] { TextNone, Textscroll_screen_right, Textscroll_screen_down };
            timeRadioBox = new object[] { YMDhms, MDYhms, YMD, MDY, hms };
            slidesRadioBox = new object[] { SlidesNone, Slidesfadein, Slidesfadeout, Slidesscroll_screen_left, Slidesscroll_screen_right, Slidesscroll_screen_up, Slidesscroll_screen_down };
            modecolor = new object[] { "#FFFF3232", "#FF6FE24C", "#FF45A5FF", "#FFE26FFF", "#FFFFFFFF", "#FFFF3232",
                                        "#FF6FE24C", "#FF45A5FF", "#FFE26FFF", "#FFFFFFFF", "#FFFF3232", "#FF6FE24C",
                                        "#FF45A5FF", "#FFE26FFF", "#FFFFFFFF", "#FFFC5C12", "#FFFC5C12", "#FFFC5C12" };
            // labelname must stay aligned with LedMode and modecolor: index i is the label, button
            // and colour of mode i.
            labelname = new object[] { cc00, cc01, cc02, cc03, cc04, cc05, cc06, cc07, cc08, cc09, cc10, cc11, cc12, cc13, cc14, cc15, cc16, cc17 };

            //Hardware tab use usbConnectTimer and pollingTimer

            cpuTimer = new DispatcherTimer();
            // cpuTimer is started later by HardwareTab_Loaded; usbConnectTimer and pollingTimer
            // hand over to each other in UsbConnectTimer_Tick and PollingTimer_Tick.
            cpuTimer.Interval = new TimeSpan(0, 0, 1);
            cpuTimer.Tick += CpuTimer_Tick;
            cpuTimer.Stop();

            usbConnectTimer = new DispatcherTimer();
            usbConnectTimer.Interval = new TimeSpan(0, 0, 1);
            usbConnectTimer.Tick += UsbConnectTimer_Tick;
            usbConnectTimer.Stop();

            pollingTimer = new DispatcherTimer();
            pollingTimer.Interval = new TimeSpan(0, 0, 2);
            pollingTimer.Tick += PollingTimer_Tick;
            pollingTimer.Stop();

            vcommand = new VcomCommands();
            // With a ready port the config is loaded now and polling begins; otherwise SystemLoad
            // waits for the first successful Reconnect.
            if (vcommand.ComReady() == true)
            {
                pollingTimer.Start();
                SystemLoad();
            }
            else
            {
                usbConnectTimer.Start();
            }
            InitialVideoCapture();
            // GetCommandLineArgs puts the program path at element zero, so a length of 2 means
            // exactly one argument; its value is never read.
            string[] strArr = System.Environment.GetCommandLineArgs();
            if (strArr.Length == 2)
            {
                WindowState = WindowState.Minimized;
                SetupTrayIcon();
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so repeated calls, one per hide to the tray,
        /// leave it attached once.
        /// </summary>
        private void SetupTrayIcon()
        {
            nIcon.DoubleClick -= new EventHandler(NotifyIcon_DoubleClick);
            nIcon.DoubleClick += new EventHandler(NotifyIcon_DoubleClick);
            nIconExitItem.Index = 0;
            nIconExitItem.Text = Properties.Resources.EXIT;
            this.nIconMenu.MenuItems.Add(nIconExitItem);
            this.nIconExitItem.Click -= new System.EventHandler(this.nIconExitItem_Click);
            this.nIconExitItem.Click += new System.EventHandler(this.nIconExitItem_Click);
            nIcon.ContextMenu = nIconMenu;
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Closing to the tray stopped the timers; they run again as at start.
            if (vcommand.ComReady())
                pollingTimer.Start();
            else
                usbConnectTimer.Start();
        }

        /// <summary>
        /// Saves and flushes the board through CloseDevice before the tray icon is removed and the
        /// process exits with code 0.
        /// </summary>
        private void nIconExitItem_Click(object sender, EventArgs e)
        {
            CloseDevice();
            nIcon.Visible = false;
            nIcon.Dispose();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Builds SpiFlash before ConfigFiles because the config object takes the flash object,
        /// then fills every tab from config and sends the saved LED mode so the board and the UI
        /// agree. Runs at start-up when the port is ready and again after each successful
        /// reconnect, rebuilding both objects each time.
        /// </summary>
        private void SystemLoad()
        {
            files = new SpiFlash(ref vcommand);
            config = new ConfigFiles(ref vcommand, ref files);

            SaveBtn.IsEnabled = TestOledBtn.IsEnabled = vcommand.ComReady();
            // A board reporting version '1' without a storage device gets preview, save-startup
            // and run disabled.
            if (vcommand.version[0] == '1' && vcommand.storageDev == null)
            {
                PreviewButton.IsEnabled = SaveStartup.IsEnabled = RunButton.IsEnabled = false;
            }

            // Tab order must match ConfigFiles.DEMO_TYPE, since the selected tab index is stored
            // as config.demo, switched on in CreateScript and used to index config.Script.
            FeatureTab.SelectedIndex = config.demo;
            KeepRatioCheckBox.IsChecked = RatioCheckBox.IsChecked = (config.fix_ratio == 1);
            KeepTimeLabel.Content = KeepTimeScrollBar.Value = config.slides_interval;
            TransferTimeLabel.Content = TransferTimeScrollBar.Value = config.slides_fading;
            SlidesTab_Loaded();
            TimeTab_Loaded();
            TextTab_Loaded();
            HardwareTab_Loaded();
            VideoTab_Loaded();

            ((ToggleButton)LedMode[config.led_mode]).IsChecked = true;
            ((Label)labelname[config.led_mode]).Foreground = (Brush)new BrushConverter().ConvertFrom(modecolor[config.led_mode]);

            // config.led_mode indexes LedMode, labelname and modecolor just above, so it must be 0
            // to 17. Here the mode is sent inside the command text, where the click handlers pass
            // it as a separate argument.
            vcommand.Command("ADDM " + config.led_mode, "", "", "", "", "");
        }

        /// <summary>
        /// Does not exit: saves config, syncs storage and flushes the board, waits 200 ms, then
        /// stops both connection timers and hides to the tray. cpuTimer keeps running, and
        /// NotifyIcon_DoubleClick starts a connection timer again.
        /// </summary>
        private void Close_Window_Click(object sender, RoutedEventArgs e)
        {
            if (vcommand.ComReady())
            {
                config.ConfigWrite();
                config.SyncStorage();
                vcommand.Command("SYST flush", "", "", "", "", "");
                System.Threading.Thread.Sleep(200);
            }
            pollingTimer.Stop();
            usbConnectTimer.Stop();
            this.WindowState = WindowState.Minimized;
            SetupTrayIcon();
            this.Hide();
        }


        /// <summary>
        /// Same save sequence as closing to the tray, followed by closing the port; nothing is sent
        /// when the port is not ready.
        /// </summary>
        public void CloseDevice()
        {
            if (vcommand.ComReady())
            {
                config.ConfigWrite();
                config.SyncStorage();
                vcommand.Command("SYST flush", "", "", "", "", "");
                System.Threading.Thread.Sleep(200);
                vcommand.Close();
            }
        }

        /// <summary>
        /// Only hides the OLEDClose overlay; no command reaches the board.
        /// </summary>
        private void OLED_ON_Click(object sender, RoutedEventArgs e)
        {
            OLEDClose.Visibility = Visibility.Hidden;
        }

        private void OLED_OFF_Click(object sender, RoutedEventArgs e)
        {
            OLEDClose.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Once per second copies sensor readings into labels; PollingTimer_Tick reads these
        /// labels, not computer, when sending values for the hardware demo.
        /// </summary>
        private void CpuTimer_Tick(object sender, EventArgs e)
        {
            computer.Update();
            CPU_temperature.Content = computer.Temperature;
            CPU_Clock.Content = computer.HZ;
            CPU_Load.Content = computer.Load;
            CPU_Power.Content = computer.Power;
            Memory.Content = computer.Memory;
        }

        /// <summary>
        /// Moves the position 1 ms forward from where it stood when playback ended.
        /// </summary>
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            ((MediaElement)sender).Position = ((MediaElement)sender).Position.Add(TimeSpan.FromMilliseconds(1));
        }

        /// <summary>
        /// Asks the board for its current frame, waits 20 ms, then decodes vcommand.frame, indexed
        /// [x, y], into a preview bitmap. RGB565 expands each channel by shifting: 0xF800 gives red
        /// 31 &lt;&lt; 3 = 248 with green and blue 0. Grayscale shifts the 4-bit level up by four,
        /// so level 15 shows as 240.
        /// </summary>
        private void Show_Click(object sender, RoutedEventArgs e)
        {
            vcommand.VcmdReadFrame();
            System.Threading.Thread.Sleep(20);

            Bitmap bitmap = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);
            if (vcommand.hardwareId > 0)
            {
                for (int y = 0; y < vcommand.oledHeight; y++)
                {
                    for (int x = 0; x < vcommand.oledWidth; x++)
                    {
                        int temp = vcommand.frame[x, y];
                        Drawing.Color color = Drawing.Color.FromArgb(temp >> 11 << 3, ((temp >> 5) & 0x3f) << 2, (temp & 0x1f) << 3);
                        bitmap.SetPixel(x, y, color);
                    }
                }
            }
            else
            {
                for (int y = 0; y < vcommand.oledHeight; y++)
                {
                    for (int x = 0; x < vcommand.oledWidth; x++)
                    {
                        int temp = vcommand.frame[x, y] << 4;
                        Drawing.Color color = Drawing.Color.FromArgb(temp, temp, temp);
                        bitmap.SetPixel(x, y, color);
                    }
                }
            }
            ImageCanvas.Source = Utility.BitmapToImageSource(bitmap);
        }


        /// <summary>
        /// Sends the trimmed text box contents as a raw command and clears the box; blank input
        /// sends nothing.
        /// </summary>
        private void TestOledBtn_Click(object sender, RoutedEventArgs e)
        {
            string Comm;
            Comm = TestTextBox.Text.Trim();
            if (Comm.Length > 0)
            {
                vcommand.Command(Comm, "", "", "", "", "");
                TestTextBox.Text = "";
            }
        }

        /// <summary>
        /// Takes the mode from the last two characters of the button's name as ASCII digits:
        /// "LedModeBtn07" gives (48 - 48) * 10 + (55 - 48) = 7. Turns the LEDs on in config, checks
        /// only that button, colours only its label, stores the mode and sends ADDM with the index.
        /// </summary>
        private void LedModeBtn_Click(object sender, RoutedEventArgs e)
        {
            int i;
            config.led_on = 1;
            LedPowerBtn.IsChecked = false;
            string name = ((ToggleButton)sender).Name;
            byte[] asciiBytes = System.Text.Encoding.UTF8.GetBytes(name);
            int nameindex = (asciiBytes[name.Length - 2] - 48) * 10 + asciiBytes[name.Length - 1] - 48;
            for (i = 0; i < 18; i++)
                if (nameindex == i)
                {
                    ((ToggleButton)LedMode[i]).IsChecked = true;
                    ((Label)labelname[i]).Foreground = (Brush)new BrushConverter().ConvertFrom(modecolor[i]);
                }
                else
                {
                    ((ToggleButton)LedMode[i]).IsChecked = false;
                    ((Label)labelname[i]).Foreground = (Brush)new BrushConverter().ConvertFrom("#FF8C8C8C");
                }
            config.led_mode = nameindex;

            vcommand.Command("ADDM", nameindex.ToString(), "", "", "", "");
        }
        /// <summary>
        /// Clears every mode button first; when the power toggle ends up checked ADDM 18 is sent
        /// and led_on becomes 0, otherwise ADDM 19 and led_on 1. The next poll redraws the selected
        /// mode from led_on.
        /// </summary>
        private void LedPowerBtn_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 18; i++)
            {
                ((System.Windows.Controls.Primitives.ToggleButton)LedMode[i]).IsChecked = false;
                ((Label)labelname[i]).Foreground = (Brush)new BrushConverter().ConvertFrom("#FF8C8C8C");
            }
            if (LedPowerBtn.IsChecked == true)
            {
                vcommand.Command("ADDM", "18", "", "", "", "");
                config.led_on = 0;
            }
            else
            {
                vcommand.Command("ADDM", "19", "", "", "", "");
                config.led_on = 1;
            }
        }

        /// <summary>
        /// Stops the running script, loads a picked file into vcommand.frame and the preview, then
        /// sends the frame to the board, adding WRITE for version '1' boards. A .gbm file is used
        /// only when its length equals frameBufferSize; any other size clears currentName and
        /// returns before anything is sent. Other formats are resized to the display size, keeping
        /// the aspect ratio when KeepRatioCheckBox is checked.
        /// </summary>
        private void PictureLoadBtn_Click(object sender, RoutedEventArgs e)
        {
            vcommand.Command("STOP", "", "", "", "", "");
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open Image";
            dlg.Filter = "BMP Files (*.png;*.bmp;*.gif;*.jpg;*.gbm)|*.png;*.bmp;*.gif;*.jpg;*.gbm";

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            Bitmap bitmap;

            // Process open file dialog box results
            if (result == false)
            {
                return;
            }
            // Open document
            currentName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);

            bitmap = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);
            if (System.IO.Path.GetExtension(dlg.FileName) == ".gbm")
            {
                long fileSize;
                int y, x;
                Drawing.Color color;
                // Each file row is read into this 128-byte buffer, so columnSize must not exceed
                // 128.
                byte[] fileData = new byte[128];

                FileInfo fileInfo = new FileInfo(dlg.FileName);
                fileSize = fileInfo.Length;
                if (fileSize == vcommand.frameBufferSize)
                {
                    System.IO.FileStream fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Open);
                    // In colour mode each of the rowSize file rows holds columnSize / 2 big-endian
                    // pixels, and the row index becomes the bitmap's x, so one file row is one
                    // screen column from top to bottom.
                    for (y = 0; y < vcommand.rowSize; y++)
                    {
                        fs.Read(fileData, 0, vcommand.columnSize);
                        if (vcommand.hardwareId > 0)
                        {
                            for (x = 0; x < vcommand.columnSize / 2; x++)
                            {
                                int temp;
                                // Bytes 0xFC then 0x00 give 0xFC00: red 31, green 32, blue 0.
                                vcommand.frame[y, x] = (UInt16)((fileData[x << 1] << 8) | fileData[(x << 1) + 1]);
                                temp = vcommand.frame[y, x];
                                color = Drawing.Color.FromArgb(temp >> 11 << 3, ((temp >> 5) & 0x3f) << 2, (temp & 0x1f) << 3);
                                bitmap.SetPixel(y, x, color);
                            }
                        }
                        else
                        {
                            // In grayscale each byte holds two horizontal pixels, the low nibble
                            // at the even x and the high nibble at the next x; byte 0xA3 gives
                            // level 3 then level 10.
                            for (x = 0; x < vcommand.columnSize; x++)
                            {
                                vcommand.frame[x << 1, y] = (UInt16)((fileData[x]) & 0x0F);
                                int temp = vcommand.frame[x << 1, y] << 4;
                                color = Drawing.Color.FromArgb(temp, temp, temp);
                                bitmap.SetPixel(x << 1, y, color);

                                // Masking keeps the high nibble in place, so 0xA3 & 0xF0 = 0xA0 is
                                // already the 8-bit gray for level 10, the same value the level
                                // shifted left by four would give.
                                temp = (fileData[x]) & 0xF0;
                                vcommand.frame[1 + (x << 1), y] = (UInt16)(((fileData[x]) & 0xF0) >> 4);
                                color = Drawing.Color.FromArgb(temp, temp, temp);
                                bitmap.SetPixel(1 + (x << 1), y, color);
                            }
                        }
                    }
                    fs.Close();
                }
                else
                {
                    currentName = null;
                    bitmap = null;
                    return;
                }
            }
            else
            {
                Drawing.Bitmap bmp1 = new Drawing.Bitmap(dlg.FileName);
                int bw = vcommand.oledWidth;
                int bh = vcommand.oledHeight;
                Drawing.Bitmap resizebitmap = Utility.ResizeImage(bmp1, bw, bh, (bool)KeepRatioCheckBox.IsChecked);
                bmp1.Dispose();
                if (vcommand.hardwareId > 0)
                {
                    for (int j = 0; j < vcommand.oledHeight; j++)
                    {
                        for (int i = 0; i < vcommand.oledWidth; i++)
                        {
                            Drawing.Color color = resizebitmap.GetPixel(i, j);
                            // Truncates the channels to 5, 6 and 5 bits: (255, 128, 0) gives 31 <<
                            // 11 | 32 << 5 | 0 = 0xFC00.
                            vcommand.frame[i, j] = (UInt16)((color.R >> 3 << 11) | (color.G >> 2 << 5) | (color.B >> 3));
                            bitmap.SetPixel(i, j, color);
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < vcommand.oledHeight; j++)
                    {
                        for (int i = 0; i < vcommand.oledWidth; i++)
                        {
                            Drawing.Color color = resizebitmap.GetPixel(i, j);
                            // Weighted luminance (R + 2G + B) / 4 keeps the preview at 8 bits
                            // while the frame keeps the top four: white gives 255 and level 15,
                            // pure red gives 63 and level 3.
                            int temp = (color.R + color.G * 2 + color.B) >> 2;
                            vcommand.frame[i, j] = (UInt16)((temp >> 4) & 0x0f);
                            bitmap.SetPixel(i, j, Drawing.Color.FromArgb(temp, temp, temp));
                        }
                    }
                }
            }
            ImageCanvas.Source = Utility.BitmapToImageSource(bitmap);
            vcommand.VcmdWriteFrame(null);
            if (vcommand.version[0] == '1')
                vcommand.Command("WRITE", "", "", "", "", "");
        }




        /// <summary>
        /// Same name-to-index decoding as LedModeBtn_Click, but only sends ADDM; config and the LED
        /// buttons are left unchanged.
        /// </summary>
        private void ShowMethodBtn_Click(object sender, RoutedEventArgs e)
        {
            string name = ((System.Windows.Controls.Primitives.ToggleButton)sender).Name;
            byte[] asciiBytes = System.Text.Encoding.UTF8.GetBytes(name);
            int nameindex = (asciiBytes[name.Length - 2] - 48) * 10 + asciiBytes[name.Length - 1] - 48;

            vcommand.Command("ADDM", nameindex.ToString(), "", "", "", "");
        }

        /// <summary>
        /// Version '2' takes the names SpiFlash.FindSlides returns for storagePath + "slides";
        /// other boards enumerate *.gbm in that folder on disk, creating it if absent, and strip
        /// the folder prefix. The other slide handlers put "slides\" back in front of these names,
        /// so the list must hold bare names.
        /// </summary>
        private void SlidesTab_Loaded()
        {
            if (vcommand.ComReady() == false)
                return;
            SetSlidesRadiobox(config.slides_mode);
            if (vcommand.storagePath == null)
                return;
            List<string> fileList = new List<string>();
            if (vcommand.version[0] == '2')
            {
                string[] list = files.FindSlides(vcommand.storagePath + "slides");
                foreach (String a in list)
                    fileList.Add(a);
            }
            else
            {
                if (Directory.Exists(vcommand.storagePath + "slides") == false)
                    Directory.CreateDirectory(vcommand.storagePath + "slides");
                IEnumerable<string> list = Directory.EnumerateFiles(vcommand.storagePath + "slides", "*.gbm");
                foreach (String a in list)
                    fileList.Add(a.Replace(vcommand.storagePath + "slides\\", ""));
            }
            fileList.Sort();
            SlidesListBox.ItemsSource = fileList;
        }

        /// <summary>
        /// Needs an image loaded since the last save and a ready port with storage. On version '2'
        /// boards SimpleInput returns a name and a status: status 0 or an empty name cancels,
        /// status 1 writes the frame into board storage through SpiFlash, and any other status
        /// saves a .gbm on the PC. Other boards save a .gbm through a dialog opened in the storage
        /// slides folder.
        /// </summary>
        private void SlidesAdd_Click(object sender, RoutedEventArgs e)
        {
            if (currentName == null || currentName.Length == 0 || vcommand.ComReady() == false)
                return;
            if (vcommand.storagePath == null)
                return;
            if (vcommand.version[0] == '2')
            {
                SimpleInput sinput = new SimpleInput(currentName);
                sinput.Topmost = true;
                sinput.Owner = this;
                sinput.ShowDialog();
                if (sinput.status == 0 || sinput.fname == "")
                {
                    return;
                }
                bool overwrite = false;
                // Exist returning zero or more means the name is already stored; declining the
                // prompt cancels, accepting skips adding a second list entry.
                if (files.Exist(vcommand.storagePath + "slides\\" + sinput.fname) >= 0)
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show("Have the same file in system: " + sinput.fname, "OVERWRITE Confirm?", System.Windows.MessageBoxButton.YesNo);
                    if (result != System.Windows.MessageBoxResult.Yes)
                        return;
                    overwrite = true;

                }
                // Colour frames are packed high byte first: even byte positions take frame[y, x >>
                // 1] >> 8 and odd ones its low byte, so columnSize bytes hold columnSize / 2
                // pixels per row.
                byte[] buf = new byte[vcommand.frameBufferSize];
                if (vcommand.hardwareId > 0)
                {
                    int j = 0;

                    for (int y = 0; y < vcommand.rowSize; ++y)
                    {
                        for (int x = 0; x < vcommand.columnSize; x++)
                        {
                            if ((x & 1) == 1)
                                buf[j] = (byte)(vcommand.frame[y, x >> 1] & 0xff);
                            else
                                buf[j] = (byte)(vcommand.frame[y, x >> 1] >> 8);
                            j++;
                        }

                    }
                }
                else
                {
                    // Grayscale uses a fixed 8192-byte buffer; each byte packs frame[2x] in the
                    // low nibble and frame[2x + 1] in the high nibble, so levels 3 and 10 give
                    // 0xA3.
                    buf = new byte[8192];
                    int j = 0;
                    for (int y = 0; y < vcommand.rowSize; ++y)
                    {
                        for (int x = 0; x < vcommand.columnSize; x++)
                        {
                            buf[j] = (byte)(vcommand.frame[x << 1, y] | (vcommand.frame[(x << 1) + 1, y] << 4));
                            j++;
                        }
                    }

                }
                if (sinput.status == 1)
                {
                    if (!overwrite)
                    {
                        List<string> fileList = new List<string>();
                        for (int i = 0; i < SlidesListBox.Items.Count; i++)
                            fileList.Add(SlidesListBox.Items[i].ToString());
                        fileList.Add(sinput.fname);
                        SlidesListBox.ItemsSource = fileList;
                        // The new name is appended unsorted at the end and selected, because this
                        // path returns before SlidesTab_Loaded runs.
                        SlidesListBox.SelectedIndex = SlidesListBox.Items.Count - 1;
                        SlidesListBox.ScrollIntoView(SlidesListBox.SelectedItem);
                    }
                    files.Write(vcommand.storagePath + "slides\\" + sinput.fname, ref buf);
                    // SaveInfo follows the SpiFlash write here, as it does in AddGavFile_Click.
                    files.SaveInfo();
                    return;
                }
                else
                {
                    // Configure save file dialog box
                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                    dlg.InitialDirectory = "";
                    dlg.FileName = sinput.fname;
                    dlg.Title = "Save Image to PC";
                    dlg.Filter = "GBM Files (*.gbm)|*.gbm";

                    // Show save file dialog box
                    bool? result = dlg.ShowDialog();

                    // Process save file dialog box results
                    if (result == false)
                    {
                        return;
                    }
                    // Save image to GBM file
                    System.IO.FileStream fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create);
                    fs.Write(buf, 0, buf.Length);
                    fs.Close();
                }
            }
            else
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.InitialDirectory = vcommand.storagePath + "slides";
                dlg.FileName = currentName;
                dlg.Title = "Add Image";
                dlg.Filter = "GBM Files (*.gbm)|*.gbm";

                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result == false)
                {
                    return;
                }
                // Saving is refused when the storage drive's free space is under one frame plus
                // 1024 bytes.
                if (vcommand.storageDev.TotalFreeSpace < vcommand.frameBufferSize + 1024)
                {
                    System.Windows.MessageBox.Show(Properties.Resources.STOP);
                    SlidesTab_Loaded();
                    return;
                }
                currentName = null; //have saved to slides
                // Same two encodings as the version '2' buffer above, written to the file one
                // columnSize row at a time.
                System.IO.FileStream fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create);
                byte[] fileData = new byte[128];
                if (vcommand.hardwareId > 0)
                {
                    for (int y = 0; y < vcommand.rowSize; y++)
                    {
                        for (int x = 0; x < vcommand.columnSize; x++)
                            if ((x & 1) == 1)
                                fileData[x] = (byte)(vcommand.frame[y, x >> 1] & 0xff);
                            else
                                fileData[x] = (byte)(vcommand.frame[y, x >> 1] >> 8);
                        fs.Write(fileData, 0, vcommand.columnSize);
                    }
                }
                else
                {
                    for (int y = 0; y < vcommand.rowSize; ++y)
                    {
                        for (int x = 0; x < vcommand.columnSize; x++)
                            fileData[x] = (byte)(vcommand.frame[x << 1, y] | (vcommand.frame[(x << 1) + 1, y] << 4));
                        fs.Write(fileData, 0, vcommand.columnSize);
                    }
                }
                fs.Flush();
                fs.Close();
            }
            // Reloads the list so a file saved into the storage folder appears in sorted position.
            SlidesTab_Loaded();
        }

        /// <summary>
        /// Asks for confirmation, deletes the selected slide through SpiFlash on version '2' boards
        /// or from the storage folder otherwise, then reloads the list.
        /// </summary>
        private void SlidesDel_Click(object sender, RoutedEventArgs e)
        {
            if (SlidesListBox.SelectedValue == null || vcommand.ComReady() == false)
                return;
            if (vcommand.storagePath == null)
                return;
            string filename = SlidesListBox.SelectedValue.ToString();
            MessageBoxResult result = System.Windows.MessageBox.Show("Delete Slide File: " + filename, "DELETE Confirm?", System.Windows.MessageBoxButton.YesNo);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                if (vcommand.version[0] == '2')
                    files.Delete(vcommand.storagePath + "slides\\" + filename);
                else
                    File.Delete(vcommand.storagePath + "slides\\" + filename);
                SlidesTab_Loaded();
            }
        }

        /// <summary>
        /// Stops and clears the board, has it load the chosen slide with FRAME l, waits 10 ms and
        /// reads the frame back, so the preview shows what the board holds; WRITE is sent last.
        /// Decoding matches Show_Click.
        /// </summary>
        private void SlidesListBox_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SlidesListBox.SelectedValue == null || vcommand.ComReady() == false)
                return;
            vcommand.Command("STOP", "", "", "", "", "");
            vcommand.Command("CLEA", "", "", "", "", "");
            currentName = null; //exist in slides
            vcommand.Command("FRAME l slides\\" + SlidesListBox.SelectedValue.ToString(), "", "", "", "", "");
            System.Threading.Thread.Sleep(10);
            vcommand.VcmdReadFrame();

            Bitmap bitmap = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);
            if (vcommand.hardwareId > 0)
            {
                for (int y = 0; y < vcommand.oledHeight; y++)
                {
                    for (int x = 0; x < vcommand.oledWidth; x++)
                    {
                        int temp = vcommand.frame[x, y];
                        Drawing.Color color = Drawing.Color.FromArgb(temp >> 11 << 3, ((temp >> 5) & 0x3f) << 2, (temp & 0x1f) << 3);
                        bitmap.SetPixel(x, y, color);
                    }
                }
            }
            else
            {
                for (int y = 0; y < vcommand.oledHeight; y++)
                {
                    for (int x = 0; x < vcommand.oledWidth; x++)
                    {
                        int temp = vcommand.frame[x, y] << 4;
                        Drawing.Color color = Drawing.Color.FromArgb(temp, temp, temp);
                        bitmap.SetPixel(x, y, color);
                    }
                }
            }
            ImageCanvas.Source = Utility.BitmapToImageSource(bitmap);
            vcommand.Command("WRITE", "", "", "", "", "");
        }

        /// <summary>
        /// Each tick tries Reconnect. Success runs SystemLoad, hands over to pollingTimer and
        /// enables the settings and small-window buttons; failure disables them, shows the USBNULL
        /// overlay and closes the port before the next attempt.
        /// </summary>
        private void UsbConnectTimer_Tick(object sender, EventArgs e)
        {
            if (vcommand.Reconnect())
            {
                SystemLoad();
                usbConnectTimer.Stop();
                USBNULL.Visibility = Visibility.Hidden;
                pollingTimer.Start();
                Setbutton.IsEnabled = true;
                SmallWindowButton.IsEnabled = true;
            }
            else
            {
                Setbutton.IsEnabled = false;
                SmallWindowButton.IsEnabled = false;
                USBNULL.Visibility = Visibility.Visible;
                vcommand.Close();
            }
        }

        /// <summary>
        /// The loop body runs at most once, as every path ends in return or break. A null parameter
        /// read with the port still ready just waits for the next tick; a failed command or a lost
        /// port stops polling and starts usbConnectTimer.
        /// </summary>
        private void PollingTimer_Tick(object sender, EventArgs e)
        {
            while (vcommand.ComReady())
            {
                byte[] buffer = vcommand.VcmdReadParameters();
                if (buffer != null)
                {
                    // Byte 3 of the reply is the LED mode and byte 5 the demo index; the old
                    // mode's button is reset here, while config.led_mode still holds the old
                    // index, before ConfigRead takes in the reply.
                    if (config.led_mode != buffer[3])
                    {
                        ((System.Windows.Controls.Primitives.ToggleButton)LedMode[config.led_mode]).IsChecked = false;
                        ((Label)labelname[config.led_mode]).Foreground = (Brush)new BrushConverter().ConvertFrom("#FF8C8C8C");
                    }
                    if (config.demo != buffer[5])
                    {
                        FeatureTab.SelectedIndex = config.demo = buffer[5];
                    }
                    config.ConfigRead(buffer);

                    if (config.led_on == 0)
                    {
                        LedPowerBtn.IsChecked = true;
                        ((ToggleButton)LedMode[config.led_mode]).IsChecked = false;
                        ((Label)labelname[config.led_mode]).Foreground = (Brush)new BrushConverter().ConvertFrom("#FF8C8C8C");
                    }
                    else
                    {
                        LedPowerBtn.IsChecked = false;
                        ((ToggleButton)LedMode[config.led_mode]).IsChecked = true;
                        ((Label)labelname[config.led_mode]).Foreground = (Brush)new BrushConverter().ConvertFrom(modecolor[config.led_mode]);
                    }
                    // Sends the five label values in $VAR order: temperature, clock padded to four
                    // characters, load padded to two, power and memory. A clock of "800" becomes "
                    // 800" and a load of "7" becomes " 7".
                    if (config.demo == (int)ConfigFiles.DEMO_TYPE.hardware)
                    {
                        string CLK = CPU_Clock.Content.ToString();
                        string clk_temp = CLK.PadLeft(4, ' ');
                        string CPULoad = CPU_Load.Content.ToString();
                        string load_temp = CPULoad.PadLeft(2, ' ');
                        if (vcommand.Command("=VAR " + CPU_temperature.Content + "," + clk_temp + "," + load_temp + "," + CPU_Power.Content + " ," + Memory.Content + " ", "", "", "", "", "") == false)
                            break;
                    }
                    // The SETD text is the four-digit year, then two-digit month, day, hour,
                    // minute and second, then DayOfWeek as a number with Sunday as 0.
                    adjustTime++;
                    if (adjustTime >= 300)
                    {
                        adjustTime = 0;
                        DateTime dt = DateTime.Now;
                        String command = dt.Year + "" + String.Format("{0:00}", dt.Month) + "" + String.Format("{0:00}", dt.Day) + "" + String.Format("{0:00}", dt.Hour) + "" + String.Format("{0:00}", dt.Minute) + "" + String.Format("{0:00}", dt.Second) + "" + (int)dt.DayOfWeek;
                        if (vcommand.Command("SETD", command, "", "", "", "") == false)
                            break;
                    }
                }
                // Reaching here with the port ready keeps polling; otherwise the break falls
                // through to the handover below.
                if (vcommand.ComReady())
                    return;
                break;
            }
            pollingTimer.Stop();
            usbConnectTimer.Start();
        }


        /// <summary>
        /// The labels, not the scroll bars, are what CreateScript writes into the slide script and
        /// what SystemLoad sets from config.
        /// </summary>
        private void KeepTimeScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            KeepTimeLabel.Content = KeepTimeScrollBar.Value;
        }

        private void TransferTime_Scroll(object sender, ScrollEventArgs e)
        {
            TransferTimeLabel.Content = TransferTimeScrollBar.Value;
        }


        /// <summary>
        /// Checks only the button at index; an index outside the array leaves every button
        /// unchecked.
        /// </summary>
        private void SetTextRadiobox(int index)
        {
            for (int z = 0; z < textRadioBox.Length; z++)
            {
                if (z == index)
                {
                    ((RadioButton)textRadioBox[z]).IsChecked = true;
                }
                else
                    ((RadioButton)textRadioBox[z]).IsChecked = false;
            }
        }
        /// <summary>
        /// Filled from config by SystemLoad; the combo box indexes are the FONT and COLO numbers
        /// CreateScript writes.
        /// </summary>
        private void TextTab_Loaded()
        {
            TextContent.Text = config.defaultTxt;
            SetTextRadiobox(config.text_mode);
            TextColor.SelectedIndex = config.text_color;
            TextSize.SelectedIndex = config.text_font;
        }
        private void SetTimeRadiobox(int index)
        {
            for (int z = 0; z < timeRadioBox.Length; z++)
            {
                if (z == index)
                {
                    ((RadioButton)timeRadioBox[z]).IsChecked = true;
                }
                else
                    ((RadioButton)timeRadioBox[z]).IsChecked = false;
            }
        }
        private void TimeTab_Loaded()
        {
            SetTimeRadiobox(config.time_mode);
        }

        /// <summary>
        /// Started from SystemLoad, so the sensor labels begin updating only after the first
        /// successful connection.
        /// </summary>
        private void HardwareTab_Loaded()
        {
            cpuTimer.Start();
        }
        /// <summary>
        /// config.video_interval is 1-based against the combo box, so interval 1 selects the first
        /// item. Version '2' boards show only the file name and have VideoSelect disabled.
        /// </summary>
        private void VideoTab_Loaded()
        {
            if (vcommand.ComReady() == false)
                return;
            if (vcommand.version[0] == '2')
            {
                VideoFileLabel.Content = System.IO.Path.GetFileName(config.video_file);
                VideoIntervalTextBox.SelectedIndex = config.video_interval - 1;
                if (vcommand.version != null && vcommand.version[0] == '2')
                {
                    VideoSelect.IsEnabled = false;
                }
            }
            else
            {
                VideoFileLabel.Content = config.video_file;
                VideoIntervalTextBox.SelectedIndex = config.video_interval - 1;
            }
        }

        private void Display_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();//窗口移动
        }

        /// <summary>
        /// Minimizes the main window; a new SmallWindow is created and shown only when none exists
        /// or the last one has closed, otherwise the existing one is left as it is.
        /// </summary>
        private void SmallWindow_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
            if (smallWindow == null || smallWindow.closed)
                smallWindow = new SmallWindow(ref computer);
            else
                return;
            smallWindow.Show();
        }

        /// <summary>
        /// Polling is paused while the modal Setting dialog runs and started again afterwards.
        /// Result 1 stores rotation, contrast, OLED state and language, clears the display and
        /// sends them as SYST commands; 0 stores only the language; 2 hides to the tray through
        /// Close_Window_Click.
        /// </summary>
        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            if (vcommand.ComReady())
            {
                pollingTimer.Stop();
                Setting setting = new Setting(config.rotate, config.contrast, config.oled_on, config.language, config.usb_disk_off, ref vcommand);
                setting.Topmost = true;
                setting.Owner = this;
                setting.ShowDialog();
                switch (setting.save)
                {
                    case 1:
                        config.rotate = setting.GetrotatetIndex();
                        config.contrast = setting.GetcontrastIndex();
                        config.oled_on = setting.Getoled_onIndex();
                        config.language = setting.GetlangIndex();
                        config.ConfigWrite();
                        vcommand.Command("STOP", "", "", "", "", "");
                        System.Threading.Thread.Sleep(100);
                        vcommand.Command("CLEA", "", "", "", "", "");
                        vcommand.Command("WRIT", "", "", "", "", "");
                        System.Threading.Thread.Sleep(100);
                        vcommand.Command("SYST ROTATE " + config.rotate, "", "", "", "", "");
                        vcommand.Command("SYST CONTRAST " + config.contrast, "", "", "", "", "");
                        vcommand.Command("SYST OLED " + config.oled_on, "", "", "", "", "");
                        break;
                    case 0:
                        config.language = setting.GetlangIndex();
                        config.ConfigWrite();
                        break;
                    case 2:
                        Close_Window_Click(null, null);
                        break;
                }
                pollingTimer.Start();
            }
        }

        /// <summary>
        /// Regenerates the script for the current tab, stores it as the start-up choice, then runs
        /// it; RunButton_Click gets a null sender so it does not build the script a second time.
        /// </summary>
        private void SaveStartup_Click(object sender, RoutedEventArgs e)
        {
            vcommand.Command("STOP", "", "", "", "", "");
            CreateScript();
            config.SaveStartup(FeatureTab.SelectedIndex);
            RunButton_Click(null, null);
        }

        private void FeatureTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Stops the board, hides this window and waits 200 ms before the snapshot dialog opens, so
        /// the window is off screen for the capture. SnapShot.result is read over the display's
        /// width and height without resizing, so it must be at least that size. The frame is
        /// encoded like a loaded picture and named "snap0" for SlidesAdd_Click.
        /// </summary>
        private void Clip_Click(object sender, RoutedEventArgs e)
        {
            vcommand.Command("STOP", "", "", "", "", "");
            this.Hide();
            System.Threading.Thread.Sleep(200);
            SnapShot snapShot = new SnapShot();
            snapShot.ShowDialog();
            if (snapShot.result != null)
            {
                currentName = "snap0";
                Bitmap bitmap = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);
                Drawing.Bitmap resizebitmap = snapShot.result;
                if (vcommand.hardwareId > 0)
                {
                    for (int j = 0; j < vcommand.oledHeight; j++)
                    {
                        for (int i = 0; i < vcommand.oledWidth; i++)
                        {
                            Drawing.Color color = resizebitmap.GetPixel(i, j);
                            vcommand.frame[i, j] = (UInt16)((color.R >> 3 << 11) | (color.G >> 2 << 5) | (color.B >> 3));
                            bitmap.SetPixel(i, j, color);
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < vcommand.oledHeight; j++)
                    {
                        for (int i = 0; i < vcommand.oledWidth; i++)
                        {
                            Drawing.Color color = resizebitmap.GetPixel(i, j);
                            int temp = (color.R + color.G * 2 + color.B) >> 2;
                            vcommand.frame[i, j] = (UInt16)((temp >> 4) & 0x0f);
                            bitmap.SetPixel(i, j, Drawing.Color.FromArgb(temp, temp, temp));
                        }
                    }
                }
                ImageCanvas.Source = Utility.BitmapToImageSource(bitmap);
                vcommand.VcmdWriteFrame(null);
                if (vcommand.version[0] == '1')
                    vcommand.Command("WRITE", "", "", "", "", "");
            }
            this.Show();
        }



        private void SetSlidesRadiobox(int index)
        {
            for (int z = 0; z < slidesRadioBox.Length; z++)
            {
                if (z == index)
                {
                    ((RadioButton)slidesRadioBox[z]).IsChecked = true;
                }
                else
                    ((RadioButton)slidesRadioBox[z]).IsChecked = false;
            }
        }

        /// <summary>
        /// Finds the clicked button by comparing Content with ==, which on object operands compares
        /// references, and stores its index as the slide transition mode.
        /// </summary>
        private void SlidesRadioBox_Click(object sender, RoutedEventArgs e)
        {
            for (int z = 0; z < slidesRadioBox.Length; z++)
                if (((RadioButton)slidesRadioBox[z]).Content == ((RadioButton)sender).Content)
                {
                    config.slides_mode = z;
                    ((RadioButton)slidesRadioBox[z]).IsChecked = true;
                }
                else
                    ((RadioButton)slidesRadioBox[z]).IsChecked = false;
        }
        /// <summary>
        /// Same matching as SlidesRadioBox_Click; the index becomes config.text_mode, which
        /// CreateScript passes to PRIN.
        /// </summary>
        private void TextRadio_Click(object sender, RoutedEventArgs e)
        {
            for (int z = 0; z < textRadioBox.Length; z++)
                if (((RadioButton)textRadioBox[z]).Content == ((RadioButton)sender).Content)
                {
                    config.text_mode = z;
                    ((RadioButton)textRadioBox[z]).IsChecked = true;
                }
                else
                    ((RadioButton)textRadioBox[z]).IsChecked = false;
        }
        /// <summary>
        /// Same matching again; the index becomes config.time_mode, written into the TIME command.
        /// </summary>
        private void TimeRadio_Click(object sender, RoutedEventArgs e)
        {
            for (int z = 0; z < timeRadioBox.Length; z++)
                if (((RadioButton)timeRadioBox[z]).Content == ((RadioButton)sender).Content)
                {
                    config.time_mode = z;
                    ((RadioButton)timeRadioBox[z]).IsChecked = true;
                }
                else
                    ((RadioButton)timeRadioBox[z]).IsChecked = false;
        }

        /// <summary>
        /// Saves and flushes like closing to the tray, but only minimizes; the timers keep running
        /// and the tray menu is not set up.
        /// </summary>
        private void Miniwindow_Click(object sender, RoutedEventArgs e)
        {
            if (vcommand.ComReady())
            {
                config.ConfigWrite();
                config.SyncStorage();
                vcommand.Command("SYST flush", "", "", "", "", "");
                System.Threading.Thread.Sleep(200);
            }
            this.WindowState = WindowState.Minimized;
        }




        /// <summary>
        /// Writes a .gav beside the source with the same base name; if that file cannot be created
        /// nothing starts. GIFs are decoded here and converted frame by frame by videoTimer; other
        /// formats open in the MediaPlayer, after which HandleMediaPlayerMediaOpened, the Changed
        /// event and the watchdog drive the conversion. The button stays disabled until the
        /// conversion ends.
        /// </summary>
        private void ConvertGav_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.Filter = "Video Files (*.wmv;*.gif;*.mpeg;*.mpg;*.avi;*.mp4)|*.wmv;*.gif;*.mpeg;*.mpg;*.avi;*.mp4|All Files (*)|*";
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                fname = System.IO.Path.GetDirectoryName(filename) + "\\" + System.IO.Path.GetFileNameWithoutExtension(filename) + ".gav";
                try
                {
                    convertFs = new System.IO.FileStream(fname, System.IO.FileMode.Create);
                }
                catch
                {
                    System.Windows.MessageBox.Show("Error for Create GAV: " + fname);
                    return;
                }
                ConvertGavButton.IsEnabled = false;
                VideoProgressBar.Value = 0;

                if (System.IO.Path.GetExtension(filename) == ".gif")
                {
                    imageStreamSource = new FileStream(filename, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read);
                    decoder = new GifBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    video_buf = new byte[128];
                    video_index = 0;
                    video_count = decoder.Frames.Count;
                    videoTimer.Start();
                }
                else
                {
                    SetProcessing(this, true);
                    FileName = filename;
                    _mediaPlayer.ScrubbingEnabled = true;
                    _mediaPlayer.Open(new Uri(filename));
                }
            }
        }
        /// <summary>
        /// Each videoTimer tick sends one frame; the count is the file length divided by
        /// frameBufferSize, so with 8192-byte frames a 40,960-byte file gives 5 and a trailing
        /// partial frame is not played. Polling stops and the play button stays disabled until the
        /// last frame.
        /// </summary>
        private void PlayGavDirectly_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open Video";
            dlg.Filter = "GAV Files (*.gav)|*.gav";
            Nullable<bool> result = dlg.ShowDialog();
            // Process open file dialog box results
            if (result == false)
            {
                return;
            }
            vcommand.Command("STOP", "", "", "", "", "");
            VideoProgressBar.Value = 0;
            video_buf = new byte[vcommand.frameBufferSize];
            video_fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Open);
            video_index = 0;
            video_count = (int)video_fs.Length / vcommand.frameBufferSize;
            pollingTimer.Stop();
            videoTimer.Start();
            PlayVideoButton.IsEnabled = false;
        }

        /// <summary>
        /// Only changes the label; CreateScript reads this label for the VIDE command.
        /// </summary>
        private void SelectGavFile_Click(object sender, RoutedEventArgs e)
        {
            if (vcommand.storagePath == null)
                return;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = vcommand.storagePath;
            dlg.Title = "Select Video File";
            dlg.Filter = "GAV Files (*.gav;)|*.gav";
            Nullable<bool> result = dlg.ShowDialog();
            if (result == false)
            {
                return;
            }
            VideoFileLabel.Content = System.IO.Path.GetFileName(dlg.FileName);
        }

        /// <summary>
        /// Copies a chosen .gav into the board's storage with a wait cursor and polling paused.
        /// Version '2' boards also get its storage path recorded in config, files.SaveInfo called,
        /// and the video script rewritten with the selected interval, for example "VIDE clip.gav
        /// 2". Other boards get only the copy.
        /// </summary>
        private void AddGavFile_Click(object sender, RoutedEventArgs e)
        {
            if (vcommand.storagePath == null)
                return;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = fname;
            dlg.FileName = fname;
            dlg.Title = "Add Video File to Board";
            dlg.Filter = "GAV Files (*.gav;)|*.gav";
            Nullable<bool> result = dlg.ShowDialog();
            if (result == false)
            {
                return;
            }
            vcommand.Command("STOP", "", "", "", "", "");
            Mouse.OverrideCursor = Cursors.Wait;
            pollingTimer.Stop();
            if (vcommand.version[0] == '2')
            {
                VideoFileLabel.Content = System.IO.Path.GetFileName(dlg.FileName);
                fname = System.IO.Path.GetFileName(dlg.FileName);
                config.video_file = vcommand.storagePath + fname;
                config.Copy(config.video_file, dlg.FileName);
                files.SaveInfo();
                ComboBoxItem typeItem = (ComboBoxItem)VideoIntervalTextBox.SelectedItem;
                string interval = typeItem.Content.ToString();
                config.VideoShowUpdate("VIDE " + fname + " " + interval + "\r\n");
            }
            else
            {
                fname = System.IO.Path.GetFileName(dlg.FileName);
                config.Copy(vcommand.storagePath + fname, dlg.FileName);
            }
            Mouse.OverrideCursor = null;
            System.Windows.MessageBox.Show("Add Video File OK!", "GAV Video");
            pollingTimer.Start();
        }

        /// <summary>
        /// Progress is 1 + 100 * index / count before the frame is handled, so index 5 of 10 shows
        /// 51. A 128-byte buffer means GIF conversion: decode, resize if needed, encode and write
        /// to convertFs. Otherwise one .gav frame is read, sent to the board and previewed.
        /// </summary>
        private void VideoTimer_Tick(object sender, EventArgs e)
        {
            VideoProgressBar.Value = 1 + 100.0 * video_index / video_count;
            if (video_buf.Length == 128)
            {
                BitmapSource source = decoder.Frames[video_index++];
                Bitmap bitmap = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);

                Bitmap resizebitmap = Utility.BitmapFromSource(source);
                if (source.Height != vcommand.oledHeight || source.Width != vcommand.oledWidth)
                {
                    resizebitmap = Utility.ResizeImage(resizebitmap, vcommand.oledWidth, vcommand.oledHeight, (bool)KeepRatioCheckBox.IsChecked);
                }
                if (vcommand.hardwareId > 0)
                {
                    // Colour frames are written column by column: for each x the inner loop fills
                    // two bytes per y, then columnSize bytes go out, the same layout .gbm files
                    // use.
                    for (int x = 0; x < vcommand.oledWidth; x++)
                    {
                        for (int y = 0; y < vcommand.oledHeight; y++)
                        {
                            Drawing.Color color = resizebitmap.GetPixel(x, y);
                            bitmap.SetPixel(x, y, color);
                            int temp = (color.R >> 3 << 11) | (color.G >> 2 << 5) | (color.B >> 3);
                            video_buf[y << 1] = (byte)((temp >> 8) & 0xff);
                            video_buf[(y << 1) + 1] = (byte)(temp & 0xff);
                        }
                        convertFs.Write(video_buf, 0, vcommand.columnSize);
                    }
                }
                else
                {
                    // Grayscale rows pair pixels: at each odd x the previous pixel's top nibble
                    // goes low and the current one's top nibble high, so grays 0x80 then 0xF0
                    // become 0xF8.
                    for (int y = 0; y < vcommand.oledHeight; y++)
                    {
                        int temp1 = 0;
                        for (int x = 0; x < vcommand.oledWidth; x++)
                        {
                            Drawing.Color color = resizebitmap.GetPixel(x, y);
                            int temp = (color.R + color.G * 2 + color.B) >> 2;
                            bitmap.SetPixel(x, y, Drawing.Color.FromArgb(temp, temp, temp));
                            if ((x & 1) == 1)
                            {
                                video_buf[x >> 1] = (byte)((temp1 >> 4) & 0xF | (temp & 0xF0));
                            }
                            temp1 = temp;
                        }
                        convertFs.Write(video_buf, 0, vcommand.columnSize);
                    }
                }
                ImageCanvas.Source = Utility.BitmapToImageSource(bitmap);
                // After the last frame the output is flushed and closed, the GIF stream released,
                // polling restarted and the button enabled again.
                if (video_index >= video_count)
                {
                    convertFs.Flush();
                    convertFs.Close();
                    videoTimer.Stop();
                    pollingTimer.Start();
                    imageStreamSource.Close();
                    ConvertGavButton.IsEnabled = true;
                    System.Windows.MessageBox.Show("Convert OK: " + fname);
                }
            }
            else
            {
                // One whole frame is read and sent unchanged; the preview below decodes the same
                // bytes.
                video_fs.Read(video_buf, 0, vcommand.frameBufferSize);
                vcommand.VcmdWriteFrame(video_buf);
                if (vcommand.version[0] == '1')
                    vcommand.Command("WRIT", "", "", "", "", "");
                Bitmap bitmap = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);
                if (vcommand.hardwareId > 0)
                {
                    for (int x = 0; x < vcommand.oledWidth; x++)
                    {
                        for (int y = 0; y < vcommand.oledHeight; y++)
                        {
                            // Colour frames are column-major: pixel (x, y) starts at x *
                            // columnSize + 2y, high byte first, so with columnSize 128 pixel (2,
                            // 3) starts at byte 262.
                            int col = x * vcommand.columnSize + (y << 1);
                            int temp = (video_buf[col] << 8) | video_buf[col + 1];
                            Drawing.Color color = Drawing.Color.FromArgb(temp >> 11 << 3, ((temp >> 5) & 0x3f) << 2, (temp & 0x1f) << 3);
                            bitmap.SetPixel(x, y, color);
                        }
                    }
                }
                else
                {
                    for (int y = 0; y < vcommand.oledHeight; y++)
                    {
                        for (int x = 0; x < vcommand.columnSize; x++)
                        {
                            // Grayscale frames are row-major with columnSize bytes per row, the
                            // low nibble being the even pixel.
                            int temp = video_buf[vcommand.columnSize * y + x];
                            Drawing.Color color = Drawing.Color.FromArgb((temp & 0xF) << 4, (temp & 0xF) << 4, (temp & 0xF) << 4);
                            bitmap.SetPixel(x << 1, y, color);
                            color = Drawing.Color.FromArgb(temp & 0xF0, temp & 0xF0, temp & 0xF0);
                            bitmap.SetPixel(1 + (x << 1), y, color);
                        }
                    }
                }
                ImageCanvas.Source = Utility.BitmapToImageSource(bitmap);
                video_index++;
                // The last frame closes the file, stops the timer and hands back to polling.
                if (video_index >= video_count)
                {
                    video_fs.Close();
                    videoTimer.Stop();
                    pollingTimer.Start();
                    PlayVideoButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the board script for the selected tab and passes it to the matching ConfigFiles
        /// update method; an index outside DEMO_TYPE builds nothing.
        /// </summary>
        private void CreateScript()
        {
            switch (FeatureTab.SelectedIndex)
            {
                case (int)ConfigFiles.DEMO_TYPE.slides:
                    string SlideScript = "";
                    foreach (string item in SlidesListBox.Items)
                    {
                        // Each slide gets a SLIDE command with the transition mode and transfer
                        // time, then a SLEE command with the keep time, both taken from the
                        // labels: "SLIDE slides\a.gbm 1 2" then "SLEE 5".
                        SlideScript += "SLIDE slides\\" + item + " " + config.slides_mode + " " + TransferTimeLabel.Content + "\r\n";
                        SlideScript += "SLEE " + KeepTimeLabel.Content + "\r\n";
                    }
                    config.SlidesShowUpdate(SlideScript);
                    break;
                case (int)ConfigFiles.DEMO_TYPE.text:
                    string TextTabScript = "";

                    // DefaultTxtUpdate receives the text box contents, and the PRIN command names
                    // default.txt with config.text_mode.
                    config.DefaultTxtUpdate(TextContent.Text);
                    TextTabScript += "FONT " + TextSize.SelectedIndex + "\r\n";
                    TextTabScript += "COLO " + TextColor.SelectedIndex + "\r\n";
                    TextTabScript += "PRIN default.txt " + config.text_mode + " 10000000\r\n";
                    config.TextShowUpdate(TextTabScript);
                    break;
                case (int)ConfigFiles.DEMO_TYPE.time:
                    string TimeTabScript = "COLO 15 \r\n";
                    TimeTabScript += "TIME " + config.time_mode + " 10000000\r\n";
                    config.TimeShowUpdate(TimeTabScript);
                    break;
                case (int)ConfigFiles.DEMO_TYPE.hardware:
                    string SystemTabScript = "FRAM l hardware.gbm\r\n";
                    SystemTabScript += "FONT 0\r\n";
                    SystemTabScript += "COLO 15\r\n";
                    // The five value slots, $0 to $4, receive in order the five comma-separated
                    // values PollingTimer_Tick sends with =VAR; the TEXT commands below place
                    // their units C, Mhz, %, W and %.
                    SystemTabScript += "$VAR $0 29 20 NA\r\n";
                    SystemTabScript += "$VAR $1 76 20 NA\r\n";
                    SystemTabScript += "$VAR $2 133 20 NA\r\n";
                    SystemTabScript += "$VAR $3 183 20 NA\r\n";
                    SystemTabScript += "$VAR $4 233 20 NA\r\n";
                    SystemTabScript += "TEXT 33 35 C\r\n";
                    SystemTabScript += "TEXT 78 35 Mhz\r\n";
                    SystemTabScript += "TEXT 138 35 %\r\n";
                    SystemTabScript += "TEXT 188 35 W\r\n";
                    SystemTabScript += "TEXT 236 35 %\r\n";
                    SystemTabScript += "WRIT\r\n";
                    SystemTabScript += "SLEE 1\r\n";
                    config.CpuShowUpdate(SystemTabScript);
                    break;
                case (int)ConfigFiles.DEMO_TYPE.video:
                    ComboBoxItem typeItem = (ComboBoxItem)VideoIntervalTextBox.SelectedItem;
                    string interval = typeItem.Content.ToString();
                    string filename = VideoFileLabel.Content.ToString();
                    string VideoTabScript = "VIDE " + filename + " " + interval + "\r\n";
                    config.VideoShowUpdate(VideoTabScript);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Stops, clears and writes the board with 200 ms pauses, records the tab as config.demo,
        /// rebuilds the script only when called from the UI, waits one second, then starts
        /// config.Script for that tab with RUNS and saves the config.
        /// </summary>
        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            vcommand.Command("STOP", "", "", "", "", "");
            System.Threading.Thread.Sleep(200);
            vcommand.Command("CLEA", "", "", "", "", "");
            vcommand.Command("WRIT", "", "", "", "", "");

            System.Threading.Thread.Sleep(200);
            config.demo = FeatureTab.SelectedIndex;
            if (sender != null)
            {
                CreateScript();
            }
            System.Threading.Thread.Sleep(1000);
            vcommand.Command("RUNS " + config.Script[FeatureTab.SelectedIndex], "", "", "", "", "");
            RunButton.IsChecked = false;

            config.ConfigWrite();
        }

        /// <summary>
        /// Switches the UI culture to zh-TW through CulturesHelper.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            System.Globalization.CultureInfo newCulture = System.Globalization.CultureInfo.CreateSpecificCulture("zh-TW");
            CulturesHelper.ChangeCulture(newCulture);
        }

        /// <summary>
        /// Both checkboxes share config.fix_ratio: on the slides tab KeepRatioCheckBox wins and
        /// RatioCheckBox copies it, on the video tab the reverse; on other tabs nothing changes.
        /// </summary>
        private void RatioCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            switch (FeatureTab.SelectedIndex)
            {
                case (int)ConfigFiles.DEMO_TYPE.slides:
                    config.fix_ratio = (bool)KeepRatioCheckBox.IsChecked ? 1 : 0;
                    RatioCheckBox.IsChecked = KeepRatioCheckBox.IsChecked = (config.fix_ratio == 1);
                    break;
                case (int)ConfigFiles.DEMO_TYPE.video:
                    config.fix_ratio = (bool)RatioCheckBox.IsChecked ? 1 : 0;
                    KeepRatioCheckBox.IsChecked = RatioCheckBox.IsChecked = (config.fix_ratio == 1);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Forces a capture when no Changed event has produced one within a second, so a frame
        /// identical to the last still gets written and the conversion advances.
        /// </summary>
        private void HandleWatchdogTimerTick(object sender, EventArgs e)
        {
            _watchdogTimer.Stop();
            CaptureCurrentFrame(forceCapture: true);
        }

        // When media finishes opening, we figure out where to capture scenes from
        private void HandleMediaPlayerMediaOpened(object sender, EventArgs e)
        {
            // Create positions to capture images from
            int durationMs = (int)_mediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
            // For 2,350 ms this count is 23, while the loop below queues 24 positions, 0 through
            // 2,300.
            numberFramesToThumbnail = durationMs / 100;

            // Allocate image data to hold video
            framePixels = new uint[_mediaPlayer.NaturalVideoWidth * _mediaPlayer.NaturalVideoHeight];
            previousFramePixels = new uint[framePixels.Length];

            for (int i = 0; i < durationMs; i += 100)
                _positionsToThumbnail.Enqueue(TimeSpan.FromMilliseconds(i));

            // Capture black video frame here
            RenderBitmapAndCapturePixels(previousFramePixels);

            // Seek to first frame
            SeekToNextThumbnailPosition();
        }

        // A file the player cannot open ends the conversion as the last capture does.
        private void HandleMediaPlayerMediaFailed(object sender, ExceptionEventArgs e)
        {
            // Clears the Processing flag, closes the output file and enables the button again,
            // leaving whatever frames were already written.
            SetProcessing(this, false);
            convertFs.Close();
            ConvertGavButton.IsEnabled = true;
        }

        /// <summary>
        /// Fires whenever the player's rendered content changes; outside a conversion it does
        /// nothing.
        /// </summary>
        private void HandleMediaPlayerChanged(object sender, EventArgs e)
        {
            if (GetProcessing(this))
            {
                CaptureCurrentFrame(forceCapture: false);
            }
        }

        /// <summary>
        /// Each seek restarts the watchdog, so a position that yields no Changed event is captured
        /// after one second. With the queue empty the player closes, the pixel buffers are
        /// released, the flag is cleared and the .gav is closed.
        /// </summary>
        private void SeekToNextThumbnailPosition()
        {
            if (0 < _positionsToThumbnail.Count)
            {
                _mediaPlayer.Position = _positionsToThumbnail.Dequeue();
                _watchdogTimer.Start();
            }
            else
            {
                // All captures complete
                _mediaPlayer.Close();
                framePixels = null;
                previousFramePixels = null;
                SetProcessing(this, false);
                convertFs.Flush();
                convertFs.Close();
                ConvertGavButton.IsEnabled = true;
                System.Windows.MessageBox.Show("Convert OK: " + fname);
            }
        }

        /// <summary>
        /// Encodes the Image's source as BMP into memory and loads it with System.Drawing; the
        /// memory stream is left open, since an Image created by FromStream needs its stream for
        /// its lifetime.
        /// </summary>
        public static System.Drawing.Image ConvertWpfImageToImage(System.Windows.Controls.Image image)
        {
            var encoder = new BmpBitmapEncoder();   // (or any other BitmapEncoder) 
            var memoryStream = new System.IO.MemoryStream();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)image.Source));
            encoder.Save(memoryStream);
            memoryStream.Position = 0;
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(memoryStream);
            return returnImage;
        }

        /// <summary>
        /// Renders the current frame into framePixels; unless forced, a frame equal to the previous
        /// one is skipped and the next Changed event or the watchdog tries again. A written frame
        /// is resized using RatioCheckBox, encoded to convertFs in the same layouts as GIF
        /// conversion, previewed, and the buffers are swapped before seeking on.
        /// </summary>
        private void CaptureCurrentFrame(bool forceCapture)
        {
            ImageSource thumbnailSource = RenderBitmapAndCapturePixels(framePixels);

            if (forceCapture || !framePixels.SequenceEqual(previousFramePixels))
            {
                // With 23 expected frames and 13 positions left, this gives 1 + 100 * 10 / 23,
                // about 44.5.
                VideoProgressBar.Value = 1 + 100.0 * (numberFramesToThumbnail - _positionsToThumbnail.Count) / numberFramesToThumbnail;
                _watchdogTimer.Stop();
                System.Windows.Controls.Image thumbnail = new System.Windows.Controls.Image()
                {
                    Source = thumbnailSource,
                    ToolTip = _mediaPlayer.Position,
                    MaxWidth = _mediaPlayer.NaturalVideoWidth,
                    MaxHeight = _mediaPlayer.NaturalVideoHeight,
                    Margin = new Thickness(2)
                };
                Bitmap bitmapframe = new Drawing.Bitmap(vcommand.oledWidth, vcommand.oledHeight);
                Drawing.Bitmap resizebitmap = Utility.ResizeImage(ConvertWpfImageToImage(thumbnail), vcommand.oledWidth, vcommand.oledHeight, (bool)RatioCheckBox.IsChecked);
                if (vcommand.hardwareId > 0)
                {
                    // Outer loop over x makes the output column-major, two bytes per pixel, high
                    // byte first.
                    for (int i = 0; i < vcommand.oledWidth; i++)
                    {
                        for (int j = 0; j < vcommand.oledHeight; j++)
                        {
                            System.Drawing.Color color = resizebitmap.GetPixel(i, j);
                            bitmapframe.SetPixel(i, j, color);
                            int rgb565 = (color.R >> 3 << 11) | (color.G >> 2 << 5) | (color.B >> 3);
                            convertFs.WriteByte((byte)((rgb565 >> 8) & 0xff));
                            convertFs.WriteByte((byte)(rgb565 & 0xff));
                        }
                    }
                }
                else
                {
                    // temp1 carries the left pixel of each pair to the next iteration; one byte is
                    // written per pixel pair.
                    int temp1 = 0;
                    for (int j = 0; j < vcommand.oledHeight; j++)
                    {
                        for (int i = 0; i < vcommand.oledWidth; i++)
                        {
                            System.Drawing.Color color = resizebitmap.GetPixel(i, j);
                            int temp = (color.R + color.G * 2 + color.B) >> 2;
                            bitmapframe.SetPixel(i, j, System.Drawing.Color.FromArgb(temp, temp, temp));
                            if ((i & 1) == 1)
                            {
                                convertFs.WriteByte((byte)((temp1 >> 4) & 0xF | (temp & 0xF0)));
                            }
                            temp1 = temp;
                        }
                    }
                }
                ImageCanvas.Source = Utility.BitmapToImageSource(bitmapframe);
                // Swap frame buffers
                uint[] swapPixels = framePixels;
                framePixels = previousFramePixels;
                previousFramePixels = swapPixels;
                SeekToNextThumbnailPosition();

            }
        }
        /// <summary>
        /// Attaches the MediaPlayer handlers and creates the watchdog and frame timers; the
        /// constructor calls it once.
        /// </summary>
        void InitialVideoCapture()
        {
            _mediaPlayer.MediaOpened += HandleMediaPlayerMediaOpened;
            _mediaPlayer.Changed += HandleMediaPlayerChanged;
            _mediaPlayer.MediaFailed += HandleMediaPlayerMediaFailed;


            // The DispatcherTimer is used to force capture a thumbnail 
            // if MediaPlayer.Changed isn't firing.
            _watchdogTimer = new DispatcherTimer();
            _watchdogTimer.Interval = TimeSpan.FromSeconds(1);
            _watchdogTimer.Tick += HandleWatchdogTimerTick;

            videoTimer = new DispatcherTimer();
            // 100 ticks is 10 microseconds, so ticks follow each other as fast as the dispatcher
            // can run them.
            videoTimer.Interval = TimeSpan.FromTicks(100);
            videoTimer.Tick += VideoTimer_Tick;
            VideoProgressBar.Value = 0;
        }

        /// <summary>
        /// Draws the player's current frame at its natural size into a 96-dpi RenderTargetBitmap
        /// and copies it into the given buffer with a stride of width times four bytes, one uint
        /// per pixel; a 640-pixel-wide video gives a stride of 2,560. The bitmap is also returned
        /// as the thumbnail source.
        /// </summary>
        private ImageSource RenderBitmapAndCapturePixels(uint[] pixels)
        {
            // Capture MediaElement as bitmap
            DrawingVisual visual = new DrawingVisual();
            RenderTargetBitmap targetBitmap = new RenderTargetBitmap(_mediaPlayer.NaturalVideoWidth, _mediaPlayer.NaturalVideoHeight, 96, 96, PixelFormats.Default);

            using (DrawingContext context = visual.RenderOpen())
                context.DrawVideo(_mediaPlayer, new Rect(0, 0, _mediaPlayer.NaturalVideoWidth, _mediaPlayer.NaturalVideoHeight));
            targetBitmap.Render(visual);

            // Copy pixel buffer
            targetBitmap.CopyPixels(pixels, _mediaPlayer.NaturalVideoWidth * 4, 0);

            return targetBitmap;
        }
    }
}
