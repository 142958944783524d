/*
 * Runs the settings dialog for the OLED board: it holds rotation, contrast, display on/off and
 * language, and sends board commands through the shared VcomCommands object. The constructor
 * copies the caller's values into public fields and the controls. Save, or Yes on close, copies
 * the control values back into those fields and sets save to 1. The OLED and language handlers
 * change their fields at once. Firmware upgrade, factory reset and the USB disk toggle send
 * commands and then end the process. The first character of vcom.version selects the board path:
 * '2' uses the newer commands, and other values use the older ones.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Globalization;
using Microsoft.Win32;
using System.Threading;

namespace OLEDProject
{
    /// <summary>
    /// Interaction logic for Setting.xaml
    /// </summary>
    public partial class Setting : Window
    {
        /// <summary>
        /// Shared command channel passed in by reference; every board command and the version
        /// string come from it.
        /// </summary>
        VcomCommands vcom;
        /// <summary>
        /// True when the constructor got u &gt; 0; it picks the UDISK value to send and the USB
        /// button label.
        /// </summary>
        bool usb_disk_off;
        /// <summary>
        /// save is 0 by default, 1 once settings are accepted and 2 just before an upgrade or
        /// factory reset exits the process; store is not touched here.
        /// </summary>
        public int rotate, contrast, oled_on, upgrade, lang, save = 0;
        public string store; 
        /// <summary>
        /// Dirty flag: 1 after an OLED toggle and 0 after Save; Close_Click also treats changed
        /// contrast or rotation as dirty.
        /// </summary>
        int check = 0;
        StartupManager startupManager = new StartupManager();

        /// <summary>
        /// Only the initial values for r, c, o and l come from the caller; u is kept as a flag and
        /// is not stored as an int.
        /// </summary>
        public Setting(int r, int c, int o, int l,int u, ref VcomCommands vcomm)
        {
            vcom = vcomm;
            rotate = r;
            contrast = c;
            oled_on = o;
            lang=l;
            if (u > 0)
                usb_disk_off = true;
            else
                usb_disk_off = false;

            InitializeComponent();

            comparevalue.Content = contrast0.Value = c;  //render out these numbers
            rotatevalue.SelectedIndex = r;
            // The checkbox means "display off", so o == 1 (on) shows it unchecked.
            OLEDClose.IsChecked = (o == 1) ? false : true;
            Language.SelectedIndex = l;
            version.Content = Assembly.GetExecutingAssembly().GetName().Version;
            StartupCheck.IsChecked = startupManager.Startup;
            Hardware_version.Content = vcom.version.Remove(5, 2);
            // Boards whose version starts with '1' get a USB disk toggle; any other version reuses
            // the button as a board reset.
            if (vcom.version != null && vcom.version[0] == '1') UsbDiskButton.Content = (u == 0) ? Properties.Resources.USBDiskoff : Properties.Resources.USBDiskon;
            else UsbDiskButton.Content = "Reset OLED Board";

            OLEDClose.Content = (o == 1) ? Properties.Resources.LEDOn : Properties.Resources.LEDOff;
        }
        /// <summary>
        /// What to do When pressing the Exit window. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Example: contrast 50 and slider 50, rotation unchanged, and no OLED toggle since the
            // last Save gives check 0, so the window closes without asking.
            check = ((contrast == contrast0.Value && rotate == rotatevalue.SelectedIndex) && (check == 0)) ? 0 : 1;

            if (check == 1)
            {
                // Yes commits the control values as Save does, except the startup setting; No
                // closes and leaves rotate and contrast as they were.
                if (MessageBox.Show(Properties.Resources.SetSAVE, Properties.Resources.CloseCon, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    save = 1;
                    // oled_on and lang may already have changed through their handlers, even when
                    // the answer is No.
                    oled_on = (OLEDClose.IsChecked == false) ? 1 : 0;
                    // Any rotation index other than 1 is stored as 0.
                    rotate = (rotatevalue.SelectedIndex == 1) ? 1 : 0;
                    contrast = (int)contrast0.Value;
                    check = 0;
                    this.Close();
                }
                else
                {
                    this.Close();
                }
            }
            else
            {
                check = 0;
                this.Close();
            }
        }


        /// <summary>
        /// Runs after the checkbox has toggled itself; oled_on is updated at once, so it holds even
        /// if the dialog closes without saving.
        /// </summary>
        private void OLED_Click(object sender, RoutedEventArgs e) 
        {
            check = 1;
            if (OLEDClose.IsChecked == true)
            {
                OLEDClose.IsChecked = true;
                oled_on = 0;
                OLEDClose.Content = Properties.Resources.LEDOff;
            }
            else
            {
                OLEDClose.IsChecked = false;
                oled_on = 1;
                OLEDClose.Content = Properties.Resources.LEDOn;
            }
        }

        /// <summary>
        /// Maps the item text to lang: zh-TW 1, zh-CN 2, ja-JP 3, es-ES 4, fr-FR 5, and any other
        /// text 0.
        /// </summary>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = Language.SelectedItem as ComboBoxItem;

            string cultureName = item.Content.ToString();
            if (cultureName == "zh-TW")
                lang = 1;
            else if (cultureName == "zh-CN")
                lang = 2;
            else if (cultureName == "ja-JP")
                lang = 3;
            else if (cultureName == "es-ES")
                lang = 4;
            else if (cultureName == "fr-FR")
                lang = 5;
            else
                lang = 0;

            var culture = CultureInfo.CreateSpecificCulture(cultureName);
            // The culture switch comes first so that the two labels below, which this class sets
            // from resource strings, are read in the new language.
            CulturesHelper.ChangeCulture(culture);

            OLEDClose.Content = (oled_on == 1) ? Properties.Resources.LEDOn : Properties.Resources.LEDOff;
            if (vcom.version != null && vcom.version[0] == '1') UsbDiskButton.Content = (!usb_disk_off) ? Properties.Resources.USBDiskoff : Properties.Resources.USBDiskon;
            else UsbDiskButton.Content = "Reset OLED Board";
        }

        /// <summary>
        /// Refreshes the contrast label on a mouse event, not on a slider value-change event.
        /// </summary>
        private void contrast_ValueChange(object sender, System.Windows.Input.MouseEventArgs e)
        {
            comparevalue.Content = contrast0.Value.ToString();
        }


        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {

            OpenFileDialog uprading_file = new OpenFileDialog
            {
                Title = "Upgrade Firmware",
                Filter = "FW Files (*.img;*.fw)|*.img;*.fw",
            };

            if (uprading_file.ShowDialog() == false)
                return;

               
            // Version '2' boards take the image over the command channel; other boards take a file
            // copied into the board's storage path.
            if (this.vcom.version[0] == '2')
            {
                string fwfilepath = Path.GetFullPath(uprading_file.FileName);

                FileStream upgradingfile = new FileStream(fwfilepath, FileMode.Open);
                byte[] fwbuf = new byte[upgradingfile.Length];
                upgradingfile.Read(fwbuf, 0, (int)upgradingfile.Length);
                upgradingfile.Close();

                // FileFwValidate checks the buffer first; STOP, BurnWrite and the status query run
                // only for a valid image.
                if (vcom.FileFwValidate(ref fwbuf))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    vcom.Command("STOP", "", "", "", "", "");                    
                    vcom.BurnWrite(ref fwbuf);
                    string tmp = vcom.VcmdFile("BURN status", 20);
                    // The burn succeeded only if the status reply starts with "OK". The board then
                    // restarts into LDROM and this process exits.
                    if (tmp.IndexOf("OK") == 0)
                    {
                        vcom.Command("SYST LDROM RESET", "", "", "", "", "");
                        Mouse.OverrideCursor = null;
                        MessageBox.Show(Properties.Resources.CHECKWAIT);
                        Environment.Exit(0);
                    }
                    else
                    {
                        Mouse.OverrideCursor = null;
                        MessageBox.Show("Image Written CRC Error");
                    }                    
                }
                else
                    MessageBox.Show(Properties.Resources.CHECKSUM);
            }
            else
            {
                string fwfilepath = Path.GetFileName(uprading_file.FileName);
                int checksum = 0;
                FileStream upgradingfile = new FileStream(uprading_file.FileName, FileMode.Open, FileAccess.Read);
                int totalsize = (int)upgradingfile.Length;
                byte[] buf = new byte[totalsize];
                byte[] buftail = new byte[4];

                upgradingfile.Read(buf, 0, totalsize);
                upgradingfile.Close();

                Array.Copy(buf, totalsize - 4, buftail, 0, 4);
                int showi = 0;
                // Weighted sum of little-endian 32-bit words. Word k (from 1) is multiplied by k,
                // and int arithmetic wraps. The last 12 bytes are excluded. Example: a 20-byte
                // file sums the words at bytes 0 and 4 with weights 1 and 2.
                for (int i = 0; i < totalsize - 12; i += 4)
                {
                    showi++;
                    checksum += (buf[i] + ((buf[i + 1]) << 8) + ((buf[i + 2]) << 16) + ((buf[i + 3]) << 24)) * showi;
                }

                // The expected checksum is stored in the file's last 4 bytes, read little-endian.
                int fwchecksum = BitConverter.ToInt32(buftail, 0);

                if (fwchecksum == checksum)
                {
                    // Order: stop the board, copy the image into its storage, flush, burn by file
                    // name, delete the copy, reset to LDROM and exit. The 200 ms pauses separate
                    // the stop, the copy and the flush from the next command.
                    vcom.Command("STOP", "", "", "", "", "");
                    Thread.Sleep(200);
                    File.Copy(uprading_file.FileName, vcom.storagePath + fwfilepath, true);
                    this.vcom.Command("SYST flush", "", "", "", "", "");
                    Thread.Sleep(200);
                    vcom.Command("BURN A " + fwfilepath, "", "", "", "", "");
                    File.Delete(vcom.storagePath + fwfilepath);
                    this.vcom.Command("SYST LDROM RESET", "", "", "", "", "");
                    MessageBox.Show(Properties.Resources.CHECKWAIT);
                    save = 2;
                    Environment.Exit(0);
                }
                else
                    MessageBox.Show(Properties.Resources.CHECKSUM);

            }
        }

        /// <summary>
        /// The four getters return the fields. rotate and contrast change only on Save or Yes at
        /// close, while oled_on and lang follow their handlers at once.
        /// </summary>
        public int GetcontrastIndex()
        {
            return contrast;
        }

        public int GetrotatetIndex()
        {
            return rotate;
        }

        public int Getoled_onIndex()
        {
            return oled_on;
        }

        public int GetlangIndex()
        {
            return lang;
        }

        private void Setting_Save_Click(object sender, RoutedEventArgs e)
        {
            check = 0;
            save = 1;
            oled_on = (OLEDClose.IsChecked == false) ? 1 : 0;
            rotate = (rotatevalue.SelectedIndex == 1) ? 1 : 0;
            contrast = (int)contrast0.Value;
            // The startup setting is applied on Save here and also at once by CheckBox_Click.
            startupManager.Startup = StartupCheck.IsChecked.Value;
        }

        private void Display_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            startupManager.Startup = StartupCheck.IsChecked.Value;
        }

        private void FactoryDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.FACTDefault, Properties.Resources.CloseCon, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The board gets a format-and-reset command, and the process exits without waiting
                // for the board.
                this.vcom.Command("SYST FORMAT RESET", "", "", "", "", "");
                MessageBox.Show(Properties.Resources.CHECKWAIT);
                save = 2;
                Environment.Exit(0);
            }
        }

        private void UsbDiskSetting_Click(object sender, RoutedEventArgs e)
        {
            // On version '2' boards this button only resets the board and holds a wait cursor for
            // 3 seconds. No state changes, and the program keeps running.
            if (vcom.version != null && vcom.version[0] == '2')
            {
                if (MessageBox.Show("Are you sure to reset OLED ?", Properties.Resources.CloseCon, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    vcom.Command("SYST x RESET", "", "", "", "", ""); //重開機
                    Thread.Sleep(3000);
                    Mouse.OverrideCursor = null;
                }

            }
            else
            {
                if (MessageBox.Show("Are you sure to config USB disk enable or disable? It will close this program and reset OLED board system .", Properties.Resources.CloseCon, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Sends the opposite of the current state: a disabled USB disk gets 1 and an
                    // enabled one gets 0. The board then flushes, resets, and this process exits.
                    if (usb_disk_off) vcom.Command("SYST UDISK 1", "", "", "", "", "");
                    else vcom.Command("SYST UDISK 0", "", "", "", "", "");
                    this.vcom.Command("SYST flush", "", "", "", "", "");
                    Thread.Sleep(200);
                    this.vcom.Command("SYST x RESET", "", "", "", "", "");
                    Thread.Sleep(200);
                    Environment.Exit(0);
                }
            }
        }
    }
}
