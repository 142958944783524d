/*
 * Keeps the device's display settings and show scripts in step with the public fields of one
 * object. ConfigRead unpacks a parameter block from vcom into the fields, and ConfigWrite packs
 * them back and sends the block. The constructor first reads that block. When storage is present,
 * it seeds any missing files from a "default" folder beside the program, then reads and parses
 * each script found. Every storage access branches on the first character of vcom.version: '2'
 * goes through the SpiFlash store, and anything else uses plain file I/O under vcom.storagePath
 * followed by SyncStorage.
 */
using System;
using System.Text;
using System.Windows;
using System.IO;
using System.Diagnostics;

namespace OLEDProject
{
    /// <summary>
    /// Callers change the public fields and then call ConfigWrite, or pass whole new script text to
    /// one of the Update methods, which reparses it into the fields.
    /// </summary>
    class ConfigFiles
    {
        /// <summary>
        /// Raw parameter block kept from the last ConfigRead; ConfigWrite overwrites bytes 0 to 8,
        /// 10 and 11 in place and sends the whole array, so byte 9 and any later bytes go back
        /// exactly as they were read; ConfigWrite therefore needs a successful ConfigRead first.
        /// </summary>
        private byte[] sysConfig;
        private VcomCommands vcom;
        /// <summary>
        /// Store used for every read, write and existence check when the version starts with '2';
        /// Exist returns a negative number for an absent file.
        /// </summary>
        private SpiFlash files;

        /// <summary>
        /// The shows, in tab order; each value is its tab index and its index in Script.
        /// </summary>
        public enum DEMO_TYPE { slides, text, time, hardware, video }

        /// <summary>
        /// Returns silently when the source is empty or missing, or equals the destination. Flash
        /// devices get at most the first 2 MiB of the file. Disk devices get the whole file, but
        /// only when free space covers it plus a 1024-byte margin; the copy is then flushed with
        /// SyncStorage.
        /// </summary>
        public void Copy(string dest, string source)
        {
            if (source == "" || (!File.Exists(source))) return;
            if (dest == source) return;

            if (vcom.version[0] == '2')
            {
                FileStream fs = new FileStream(source, FileMode.Open);
                // The length is capped at 2 * 1024 * 1024 = 2097152 bytes, so a 3,000,000-byte
                // file is stored as its first 2097152 bytes.
                int len = (int)fs.Length < (2 * 1024 * 1024) ? (int)fs.Length : (2 * 1024 * 1024);
                byte[] buf = new byte[len];
                fs.Read(buf, 0, len);
                fs.Close();
                files.Write(dest, ref buf);
            }
            else
            {
                //Copy to usb disk
                FileStream fs = new FileStream(source, FileMode.Open);
                long usbFree = vcom.storageDev.TotalFreeSpace;
                long fileSize = fs.Length;
                // For example, a 10,000-byte file needs at least 11,024 free bytes; with less, the
                // method returns without copying and without reporting anything.
                if (usbFree < (fileSize + 1024))
                {
                    fs.Close();
                    return;
                }

                byte[] file_buf = new byte[fileSize];
                fs.Read(file_buf, 0, (int)fileSize);
                fs.Close();

                // FileMode.Create truncates any existing destination file, so an older copy is
                // replaced completely.
                FileStream fd = new FileStream(dest, FileMode.Create);
                fd.Write(file_buf, 0, (int)fileSize);
                fd.Flush();
                fd.Close();

                SyncStorage();
            }
        }

        /// <summary>
        /// The first five entries line up with DEMO_TYPE; the sixth, AllShow.scr, is never read or
        /// parsed here and is reachable only through SaveStartup.
        /// </summary>
        public string[] Script = { "SlidesShow.scr", "TextShow.scr", "TimeShow.scr", "CpuShow.scr", "VideoShow.scr", "AllShow.scr" };

        /// <summary>
        /// Splitting with RemoveEmptyEntries makes runs of spaces and tabs act as one separator, so
        /// "SLEEP\t  10" yields two tokens.
        /// </summary>
        public char[] separators = { ' ', '\t' };
        /// <summary>
        /// Splitting on both '\r' and '\n' with empty entries removed handles CRLF and LF files
        /// alike and skips blank lines.
        /// </summary>
        public char[] line_separators = { '\r', '\n' };

        /// <summary>
        /// These defaults stay in force until a parser finds the matching keyword in its script.
        /// </summary>
        public int slides_interval = 5;
        public int slides_fading = 5;
        public int slides_mode = 0;

        public int text_font = 0;
        public int text_color = 15;
        public int text_mode = 0;
        public string text_name = "";

        public int time_mode = 0;

        /// <summary>
        /// oled_on through usb_disk_off mirror the parameter block; ConfigWrite stores each one in
        /// a single byte, so a value of 300 is sent as 44.
        /// </summary>
        public int oled_on = 1;
        public int led_on = 1;
        public int led_mode = 0;

        public int contrast = 100;
        public int rotate = 0;
        public int demo = 0;
        public int fix_ratio = 1;
        public int status = 0;
        public int language = 0;
        /// <summary>
        /// Sent as the byte pair 'D','N' when 1; any other value sends 'U','P'.
        /// </summary>
        public int usb_disk_off = 0;

        public string defaultTxt = "";

        /// <summary>
        /// On '2' devices this comes from the flash store's video file, not from the script text.
        /// </summary>
        public string video_file = "";
        /// <summary>
        /// Kept in the range 1 to 5 by VideoShowParser.
        /// </summary>
        public int video_interval = 1;

        //Cache the content of each script file
        private string slidesShowCache = "";
        private string textShowCache = "";
        private string timeShowCache = "";
        private string cpuShowCache = "";
        private string videoShowCache = "";

        public int stop = 0;

        /// <summary>
        /// Keeps both references, then reads the parameter block. With no storage path it stops
        /// there, and the script fields keep their defaults. The seeding step only adds files: it
        /// never replaces one that already exists, on either kind of device.
        /// </summary>
        public ConfigFiles(ref VcomCommands vcomm, ref SpiFlash flash)
        {
            vcom = vcomm;
            files = flash;

            ConfigRead();
            if (vcom.storagePath == null)
                return;

            //initial (to Copy default files to OLED) if some important file not existed
            String default_dir = System.AppDomain.CurrentDomain.BaseDirectory + "default";
            // Leading and trailing backslashes are trimmed so that replacing the default folder
            // prefix gives a device path; with default_dir "C:\App\default" and storagePath "E:\",
            // "C:\App\default\pic\a.gbm" becomes "E:\pic\a.gbm".
            string usbOled = vcom.storagePath.Trim(new char[] { '\\' });

            if (vcom.version[0] == '2')
            {
                string[] files_path = Directory.GetFiles(default_dir, "*.*", SearchOption.AllDirectories);
                foreach (string file in files_path)
                {
                    string usbfile = file.Replace(default_dir, usbOled);
                    // Only files the flash store reports as absent are written.
                    int num = files.Exist(usbfile);
                    if (num < 0)
                    {
                        FileStream fs = new FileStream(file, FileMode.Open);
                        int read_bytes = ((int)fs.Length < (2 * 1024 * 1024)) ? (int)fs.Length :  (2 * 1024 * 1024);

                        // A default file over 8 KiB is skipped once the flash store already
                        // reports a video file, so seeding adds no large file beside it.
                        if (read_bytes > (8 * 1024))
                        {
                            if (files.GetVideoFile() != "")
                            {
                                fs.Close();
                                continue;
                            }
                        }
                        byte[] buf = new byte[read_bytes];
                        fs.Read(buf, 0, read_bytes);
                        fs.Close();
                        files.Write(usbfile, ref buf);
                    }
                }

                //restore exist one is more better
                if (files.Exist(vcom.storagePath + "hardware.gbm") < 0)
                    Copy(vcom.storagePath + "hardware.gbm", "pic\\hardware.gbm");
                // SaveInfo is called once after all the seeding writes, the same call SyncStorage
                // makes for these devices.
                files.SaveInfo();

                // Each script is read only if present; a missing script leaves its fields at their
                // defaults.
                if ((files.Exist(vcom.storagePath + Script[0])) >= 0)
                    SlidesShowRead();

                // A missing default.txt is created with "Hello World!", which DefaultTxtUpdate
                // writes because it differs from the empty defaultTxt.
                if (files.Exist(vcom.storagePath + "default.txt") >= 0)
                    DefaultTxtRead();
                else
                    DefaultTxtUpdate("Hello World!");

                if ((files.Exist(vcom.storagePath + Script[1])) >= 0)
                    TextShowRead();

                if ((files.Exist(vcom.storagePath + Script[2])) >= 0)
                    TimeShowRead();
                if ((files.Exist(vcom.storagePath + Script[3])) >= 0)
                    CpuShowRead();

                // Set before the script is read, so video_file is filled even when VideoShow.scr
                // is absent.
                video_file = files.GetVideoFile();
                if ((files.Exist(vcom.storagePath + Script[4])) >= 0)
                    VideoShowRead();
            }
            else
            {
                // Any exception while seeding, reading or parsing shows the message and clears
                // storagePath, after which the storage methods that check for a null path return
                // early or report false.
                try
                {
                    DirectoryInfo di = new DirectoryInfo(vcom.storagePath);
                    // Seeding runs only when the storage root holds no files, whatever subfolders
                    // it has; the folder tree is then rebuilt and every default file is copied
                    // over, overwriting existing ones.
                    if (di.GetFiles().Length == 0)
                    {
                        string[] dirs = Directory.GetDirectories(default_dir, "*", SearchOption.AllDirectories);
                        foreach (string dirPath in dirs)
                            Directory.CreateDirectory(dirPath.Replace(default_dir, usbOled));
                        //copy all files to OLED disk
                        string[] files_path = Directory.GetFiles(default_dir, "*.*", SearchOption.AllDirectories);
                        foreach (string file in files_path)
                            System.IO.File.Copy(file, file.Replace(default_dir, usbOled), true);
                    }

                    if (!File.Exists(vcom.storagePath + "hardware.gbm"))
                        Copy(vcom.storagePath + "hardware.gbm", "pic\\hardware.gbm");
                    if (File.Exists(vcom.storagePath + Script[0]))
                        SlidesShowRead();
                    if (File.Exists(vcom.storagePath + "default.txt"))
                        DefaultTxtRead();
                    else
                        DefaultTxtUpdate("Hello World!");
                    if (File.Exists(vcom.storagePath + Script[1]))
                        TextShowRead();
                    if (File.Exists(vcom.storagePath + Script[2]))
                        TimeShowRead();
                    if (File.Exists(vcom.storagePath + Script[3]))
                        CpuShowRead();
                    if (File.Exists(vcom.storagePath + Script[4]))
                        VideoShowRead();
                }
                catch
                {
                    System.Windows.MessageBox.Show("OLED USB DISK File SYstem Error!\nMay use 'Factory Reset' to restore");
                    vcom.storagePath = null;
                }
            }
        }

        /// <summary>
        /// Packs the fields into their fixed byte positions (0 rotate, 1 contrast, 2 oled_on, 3
        /// led_mode, 4 led_on, 5 demo, 6 status, 7 fix_ratio, 8 language, 10 and 11 the disk flag)
        /// and sends the whole array.
        /// </summary>
        public void ConfigWrite()
        {
            sysConfig[0] = (byte)rotate;
            sysConfig[1] = (byte)contrast;
            sysConfig[2] = (byte)oled_on;
            sysConfig[3] = (byte)led_mode;
            sysConfig[4] = (byte)led_on;
            sysConfig[5] = (byte)demo;
            sysConfig[6] = (byte)status;
            sysConfig[7] = (byte)fix_ratio;
            sysConfig[8] = (byte)language;
            if (usb_disk_off == 1)
            {
                sysConfig[10] = (byte)'D';
                sysConfig[11] = (byte)'N';
            }
            else
            {
                sysConfig[10] = (byte)'U';
                sysConfig[11] = (byte)'P';
            }

            vcom.VcmdWriteParameters(sysConfig);
        }

        /// <summary>
        /// Given data, uses that array itself, so a later ConfigWrite modifies the caller's array.
        /// Otherwise it asks the device, and returns with both fields and sysConfig unchanged when
        /// the read yields null. Every field it sets lands in 0 to 255.
        /// </summary>
        public void ConfigRead(byte[] data = null)
        {
            if (data != null)
                sysConfig = data;
            else
            {
                byte[] read_result = vcom.VcmdReadParameters();
                if (read_result == null)
                    return;
                sysConfig = read_result;
            }
            rotate = sysConfig[0];
            contrast = sysConfig[1];
            oled_on = sysConfig[2];
            led_mode = sysConfig[3];
            led_on = sysConfig[4];
            demo = sysConfig[5];
            status = sysConfig[6];
            fix_ratio = sysConfig[7];
            language = sysConfig[8];
            // Only the exact pair 'D','N' counts as off; anything else, including unset bytes,
            // gives usb_disk_off 0.
            if (sysConfig[10] == 'D' && sysConfig[11] == 'N')
                usb_disk_off = 1;
            else
                usb_disk_off = 0;
        }

        /// <summary>
        /// Lines with fewer than two tokens are skipped, and the first four characters of the first
        /// token pick the keyword, case-sensitively, so "SLEEP" and "SLEEPY" both match. Only the
        /// first line of each keyword counts. "SLEEP 10" sets the interval to 10; "SLIDE 0 2 3"
        /// sets mode 2 and fading 3, ignoring the second token. A non-numeric value makes int.Parse
        /// throw.
        /// </summary>
        private void SlidesShowParser()
        {
            bool[] read_flags = {false, false};

            string[] text_lines;
            text_lines = slidesShowCache.Split(line_separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in text_lines)
            {
                string[] parameters = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                if (parameters.Length <= 1)
                    continue;

                // A first token shorter than four characters matches no keyword.
                switch (parameters[0].Substring(0, Math.Min(4, parameters[0].Length)))
                {
                    case "SLEE":
                        if (read_flags[0] == false)
                        {
                            slides_interval = int.Parse(parameters[1]);
                            read_flags[0] = true;
                        }
                        break;
                    case "SLID":
                        if (read_flags[1] == false)
                        {
                            slides_mode = int.Parse(parameters[2]);
                            slides_fading = int.Parse(parameters[3]);
                            read_flags[1] = true;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the slides script into its cache and parses it. Flash bytes are decoded as ASCII,
        /// so any byte above 127 becomes '?'.
        /// </summary>
        private void SlidesShowRead()
        {
            if (vcom.version[0] == '2')
            {
                files.Read(vcom.storagePath + Script[0]);
                byte[] buf = files.Read(vcom.storagePath + Script[0]);
                slidesShowCache = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
            }
            else
            {
                // Only the disk branch checks for a missing storage path.
                if (vcom.storagePath == null)
                    return;
                StreamReader fs = new StreamReader(vcom.storagePath + Script[0]);
                slidesShowCache = fs.ReadToEnd();
                fs.Close();
            }
            SlidesShowParser();
        }

        /// <summary>
        /// Returns true only when the text differs from the cache and storage exists. The cache and
        /// fields are updated before the write, so the fields reflect the new text at once. It
        /// returns false, with nothing changed, for identical text or no storage.
        /// </summary>
        public bool SlidesShowUpdate(string update)
        {
            if (update != slidesShowCache && vcom.storagePath != null)
            {
                slidesShowCache = update;
                SlidesShowParser();
                if (vcom.version[0] == '2')
                {
                    // Encoded as ASCII, so any non-ASCII character is stored as '?'.
                    byte[] buf = UTF8Encoding.ASCII.GetBytes(update);
                    files.Write(vcom.storagePath + Script[0], ref buf);
                }
                else
                {
                    StreamWriter fs = new StreamWriter(vcom.storagePath + Script[0]);
                    fs.Write(update);
                    fs.Flush();
                    fs.Close();

                    SyncStorage();
                }
                return true;
            }
            else
                return false;
        }
        //Read default.txt as internal string, should be called at start up
        private void DefaultTxtRead()
        {
            if (vcom.storagePath == null)
                return;

            if (vcom.version[0] == '2')
            {
                // Read as a whole and decoded as ASCII, the same as the script files; nothing is
                // parsed from this text.
                byte[] buf = files.Read(vcom.storagePath + "default.txt");
                defaultTxt = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
            }
            else
            {
                StreamReader fs = new StreamReader(vcom.storagePath + "default.txt");
                defaultTxt = fs.ReadToEnd();
                fs.Close();
            }
        }

        //Write internal string to default.txt if need.
        public bool DefaultTxtUpdate(string update)
        {
            // Same change check as the script updates, comparing against defaultTxt rather than a
            // script cache.
            if (update != defaultTxt && vcom.storagePath != null)
            {
                defaultTxt = update;
                if (vcom.version[0] == '2')
                {
                    byte[] buf = UTF8Encoding.ASCII.GetBytes(update);
                    files.Write(vcom.storagePath + "default.txt", ref buf);
                }
                else
                {
                    StreamWriter dttw = new StreamWriter(vcom.storagePath + "default.txt");
                    dttw.Write(defaultTxt);
                    dttw.Flush();
                    dttw.Close();

                    SyncStorage();
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Follows the same rules as SlidesShowParser with the keywords FONT, COLO and PRIN, each
        /// applied only on its first match. "FONT 2" sets text_font 2, and "COLOR 7" sets
        /// text_color 7.
        /// </summary>
        private void TextShowParser()
        {
            bool[] read_flags = { false, false, false };

            string[] text_lines;
            text_lines = textShowCache.Split(line_separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in text_lines)
            {
                string[] parameters = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                if (parameters.Length <= 1)
                    continue;

                switch (parameters[0].Substring(0, Math.Min(4, parameters[0].Length)))
                {
                    case "FONT":
                        if (read_flags[0] == false)
                        {
                            text_font = int.Parse(parameters[1]);
                            read_flags[0] = true;
                        }
                        break;
                    case "COLO":
                        if (read_flags[1] == false)
                        {
                            text_color = int.Parse(parameters[1]);
                            read_flags[1] = true;
                        }
                        break;
                    case "PRIN":
                        // PRIN needs three tokens: "PRINT hello 1" sets text_name "hello" and
                        // text_mode 1. Because tokens split on whitespace, the name is a single
                        // word, and a PRIN line with only two tokens is ignored without consuming
                        // its flag.
                        if (read_flags[2] == false && parameters.Length >= 3)
                        {
                            text_name = parameters[1];
                            text_mode = int.Parse(parameters[2]);
                            read_flags[2] = true;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the text script from whichever store the version selects into its cache, then
        /// parses it.
        /// </summary>
        private void TextShowRead()
        {
            if (vcom.storagePath == null)
                return;

            if (vcom.version[0] == '2')
            {
                byte[] buf = files.Read(vcom.storagePath + Script[1]);
                textShowCache = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
            }
            else
            {
                StreamReader fs = new StreamReader(vcom.storagePath + Script[1]);
                textShowCache = fs.ReadToEnd();
                fs.Close();
            }

            TextShowParser();
        }

        public bool TextShowUpdate(string update)
        {
            // Follows the SlidesShowUpdate pattern for the text script: change check, cache,
            // reparse, write, sync.
            if (update != textShowCache && vcom.storagePath != null)
            {
                textShowCache = update;
                TextShowParser();
                if (vcom.version[0] == '2')
                {
                    byte[] buf = UTF8Encoding.ASCII.GetBytes(update);
                    files.Write(vcom.storagePath + Script[1], ref buf);
                }
                else
                {
                    StreamWriter fs = new StreamWriter(vcom.storagePath + Script[1]);
                    fs.Write(update);
                    fs.Flush();
                    fs.Close();
                    SyncStorage();
                }
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Recognises only TIME, first match only; "TIME 2" sets time_mode 2, and a line with just
        /// "TIME" is skipped.
        /// </summary>
        public void TimeShowParser()
        {
            bool[] read_flags = { false };

            string[] text_lines;
            text_lines = timeShowCache.Split(line_separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in text_lines)
            {
                string[] parameters = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                if (parameters.Length <= 1)
                    continue;

                switch (parameters[0].Substring(0, Math.Min(4, parameters[0].Length)))
                {
                    case "TIME":
                        if (read_flags[0] == false)
                        {
                            time_mode = int.Parse(parameters[1]);
                            read_flags[0] = true;
                        }
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Loads the time script into its cache and parses it; with no storage path nothing
        /// changes.
        /// </summary>
        private void TimeShowRead()
        {
            if (vcom.storagePath == null)
                return;

            if (vcom.version[0] == '2')
            {
                byte[] buf = files.Read(vcom.storagePath + Script[2]);
                timeShowCache = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
            }
            else
            {
                StreamReader fs = new StreamReader(vcom.storagePath + Script[2]);
                timeShowCache = fs.ReadToEnd();
                fs.Close();
            }

            TimeShowParser();
        }

        public bool TimeShowUpdate(string update)
        {
            // Follows the SlidesShowUpdate pattern for the time script.
            if (update != timeShowCache && vcom.storagePath != null)
            {
                timeShowCache = update;
                TimeShowParser();
                if (vcom.version[0] == '2')
                {
                    byte[] buf = UTF8Encoding.ASCII.GetBytes(update);
                    files.Write(vcom.storagePath + Script[2], ref buf);
                }
                else
                {
                    StreamWriter fs = new StreamWriter(vcom.storagePath + Script[2]);
                    fs.Write(update);
                    fs.Flush();
                    fs.Close();
                    SyncStorage();
                }
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// The hardware script is only cached, never parsed, so no field depends on its content.
        /// </summary>
        private void CpuShowRead()
        {
            if (vcom.storagePath == null)
                return;

            if (vcom.version[0] == '2')
            {
                byte[] buf = files.Read(vcom.storagePath + Script[3]);
                cpuShowCache = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
            }
            else
            {
                StreamReader fs = new StreamReader(vcom.storagePath + Script[3]);
                cpuShowCache = fs.ReadToEnd();
                fs.Close();
            }
        }

        /// <summary>
        /// Unlike the other updates, there is no parse step; only the cache and the stored file
        /// change.
        /// </summary>
        public bool CpuShowUpdate(string update)
        {
            if (update != cpuShowCache && vcom.storagePath != null)
            {
                cpuShowCache = update;
                if (vcom.version[0] == '2')
                {
                    byte[] buf = UTF8Encoding.ASCII.GetBytes(update);
                    files.Write(vcom.storagePath + Script[3], ref buf);
                }
                else
                {
                    StreamWriter fs = new StreamWriter(vcom.storagePath + Script[3]);
                    fs.Write(update);
                    fs.Flush();
                    fs.Close();
                    SyncStorage();
                }
                return true;
            } 
            else
                return false;
        }

        /// <summary>
        /// Needs at least three tokens. Every VIDE line is applied, so the last one wins. On '2'
        /// devices the file name comes from the flash store and the second token is ignored. The
        /// interval is clamped: "VIDEO clip.avi 9" gives 5, and "VIDEO clip.avi 0" gives 1.
        /// </summary>
        public void VideoShowParser()
        {
            string[] text_lines;
            text_lines = videoShowCache.Split(line_separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in text_lines)
            {
                string[] parameters = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                if (parameters.Length <= 2)
                    continue;

                switch (parameters[0].Substring(0, Math.Min(4, parameters[0].Length)))
                {
                    case "VIDE":
                        if (vcom.version[0] == '2')
                            video_file = files.GetVideoFile();
                        else
                            video_file = parameters[1];

                        video_interval = int.Parse(parameters[2]);
                        if (video_interval <= 0)
                            video_interval = 1;
                        if (video_interval >= 5)
                            video_interval = 5;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the video script into its cache and then parses it, so video_file and
        /// video_interval follow the stored file.
        /// </summary>
        private void VideoShowRead()
        {
            if (vcom.storagePath == null)
                return;

            if (vcom.version[0] == '2')
            {
                byte[] buf = files.Read(vcom.storagePath + Script[4]);
                videoShowCache = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
            }
            else
            {
                StreamReader fs = new StreamReader(vcom.storagePath + Script[4]);
                videoShowCache = fs.ReadToEnd();
                fs.Close();
            }

            VideoShowParser();
        }

        public bool VideoShowUpdate(string update)
        {
            // Follows the SlidesShowUpdate pattern; the parse runs before the write, so video_file
            // and video_interval change even when the write step fails.
            if (update != videoShowCache && vcom.storagePath != null)
            {
                videoShowCache = update;
                VideoShowParser();
                if (vcom.version[0] == '2')
                {
                    byte[] buf = UTF8Encoding.ASCII.GetBytes(update);
                    files.Write(vcom.storagePath + Script[4], ref buf);
                }
                else
                {
                    StreamWriter fs = new StreamWriter(vcom.storagePath + Script[4]);
                    fs.Write(update);
                    fs.Flush();
                    fs.Close();
                    SyncStorage();
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Copies the script at tabIndex, an index into Script from 0 to 5, to startup.scr. An
        /// index outside that range throws. On disk, Copy returns early when the source script is
        /// missing and syncs after writing.
        /// </summary>
        public void SaveStartup(int tabIndex)
        {
            String savePath;

            if (vcom.storagePath == null)
                return;
            savePath = vcom.storagePath + "startup.scr";
            if (vcom.version[0] == '2')
            {
                byte[] buf = files.Read(vcom.storagePath + Script[tabIndex]);
                files.Write(savePath, ref buf);
            }
            else
                Copy(savePath, vcom.storagePath + Script[tabIndex]);           
        }

        /// <summary>
        /// Does nothing unless the port reports ready. Flash devices save the store's info. Disk
        /// devices run sync.exe with the storage path as its argument in a hidden window, which
        /// blocks the caller until it exits.
        /// </summary>
        public void SyncStorage()
        {
            if (vcom.ComReady())
            {
                if (vcom.version[0] == '2')
                    files.SaveInfo();
                else if (vcom.storageDev != null)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo("sync.exe");
                    startInfo.WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
                    startInfo.Arguments = vcom.storagePath;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.CreateNoWindow = true;

                    Process process = Process.Start(startInfo);
                    // The redirected output is drained before WaitForExit so that a full output
                    // pipe cannot leave the child and this call waiting on each other.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    process.Close();
                }
            }
        }
    }
}
