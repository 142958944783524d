/*
 * Drives a serial-attached display device over a virtual COM port. It finds the port and a small
 * drive through WMI and DriveInfo, opens the port at 921600 baud, and then exchanges
 * newline-terminated text commands and raw byte blocks. Reconnect must run first: it opens the
 * port and, from the reply to the TEST version query, sets the layout fields that VcmdReadFrame
 * and VcmdWriteFrame use to convert between wire bytes and the frame array. Each public exchange
 * holds the named mutex across its command and reply, so callers that share it take turns on the
 * port. Most replies are polled from BytesToRead with 10 ms sleeps and a bounded poll count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows;

namespace OLEDProject
{
    public class VcomCommands
    {
        /// <summary>
        /// Root path of the device's drive; FindComPort sets it, and Reconnect replaces it with B:\
        /// when the version reply starts with '2'.
        /// </summary>
        public string storagePath;
        public DriveInfo storageDev;

        /// <summary>
        /// Null means disconnected: Close, a failed write in _Command and a failed Reconnect all
        /// leave it null, and most methods test it before touching the port.
        /// </summary>
        private System.IO.Ports.SerialPort serialPort = null;
        /// <summary>
        /// Named system mutex, so every VcmdCommands instance, in this process or another, that
        /// opens the same name serialises on it.
        /// </summary>
        private Mutex mutex;

        public string version;
        /// <summary>
        /// Stays 0 unless the version reply contains a comma; any value above 0 selects the 176x48
        /// layout.
        /// </summary>
        public int hardwareId;
        public int oledWidth;
        public int oledHeight;
        /// <summary>
        /// Always equals rowSize * columnSize: 176 * 96 = 16896 or 64 * 128 = 8192 bytes.
        /// </summary>
        public int frameBufferSize;
        public int rowSize;
        public int columnSize;

        // framebuffer
        public UInt16[,] frame = new UInt16[256, 64];

        /// <summary>
        /// Returns the COM name from the first Plug and Play entity whose device ID contains the
        /// product-id text and whose caption contains "(COM"; for a caption ending "(COM5)" the two
        /// splits yield "COM5". Returns null when none matches.
        /// </summary>
        public string FindComPort()
        { 
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity");   
            List<ManagementObject> lstCommDevice = new List<ManagementObject>();  
            foreach (ManagementObject device in searcher.Get())  
            {  
                string devId = device["DeviceID"].ToString();  
                if (devId.Contains("PID_DC01") && device["Caption"].ToString().Contains("(COM"))  
                {
                    // The first drive reported smaller than 4194304 bytes (4 MiB) becomes the
                    // storage drive; if none qualifies, the storage fields keep their earlier
                    // values.
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        // TotalSize throws for drives that are not ready, and the empty catch
                        // skips them.
                        try
                        {
                            if (drive.TotalSize < 4194304)
                            {
                                storageDev = drive;
                                storagePath = drive.Name;
                                break;
                            }
                        }
                        catch { }
                    }
                    return device["Caption"].ToString().Split('(')[1].Split(')')[0];  
                }
            }
            return null;
        }

        public bool ComReady()
        {
            if (serialPort == null) return false;
            return true;
        }

        /// <summary>
        /// Returns true whenever a matching port is found, even if it is already open, in which
        /// case only the storage fields from FindComPort are refreshed. Any exception during setup
        /// closes the port and returns false.
        /// </summary>
        public bool Reconnect()
        {
            try
            {
                var portName = FindComPort();
                if (portName == null)
                {
                    return false;
                }
                if (serialPort == null)
                {
                    serialPort = new System.IO.Ports.SerialPort(portName);
                    serialPort.BaudRate = 921600;
                    serialPort.Parity = System.IO.Ports.Parity.None;
                    serialPort.StopBits = System.IO.Ports.StopBits.One;
                    serialPort.DataBits = 8;
                    serialPort.Handshake = System.IO.Ports.Handshake.None;

                    serialPort.Open();

                    // The TEST reply is used as the version string; for a reply such as "2.1,1",
                    // the leading '2' selects B:\ and the text after the comma gives hardwareId 1.
                    version = VcmdTest("version");
                    // An empty reply makes version[0] throw, which the catch below turns into
                    // Close and a false result.
                    if (version[0] == '2') storagePath = "B:\\"; // version with *.bin storage
                    if (version.IndexOf(',') > 0) hardwareId = int.Parse(version.Split(',')[1]);

                    if (hardwareId > 0)
                    {
                        oledWidth = 176;
                        oledHeight = 48;
                        frameBufferSize = 16896;
                        rowSize = 176;
                        columnSize = 96;
                    }
                    else
                    {
                        oledWidth = 256;
                        oledHeight = 64;
                        frameBufferSize = 8192;
                        rowSize = 64;
                        columnSize = 128;
                    }

                    // Builds a 15-character clock string: four-digit year, then two-digit month,
                    // day, hour, minute and second, then one weekday digit with Sunday as 0.
                    DateTime localDate = DateTime.Now;
                    String s = localDate.Year.ToString() + string.Format("{0:00}", localDate.Month) + string.Format("{0:00}", localDate.Day) + string.Format("{0:00}", localDate.Hour) + string.Format("{0:00}", localDate.Minute) + string.Format("{0:00}", localDate.Second) + ((int)localDate.DayOfWeek).ToString();
                    Command("SETD", s);
                }
                return true;
            }
            catch
            {
                Close();
            }
            return false;
        }

        public VcomCommands()
        {
            bool createdNew;
            // Takes no ownership at creation; ownership is taken per call with WaitOne, whether or
            // not this call created the mutex.
            mutex = new Mutex(false, "vcmM", out createdNew);

            // A failed connection is not reported here; callers use ComReady or Reconnect to learn
            // the result.
            Reconnect();
        }

        public void Close()
        {
            if (serialPort != null)
            {
                serialPort.Close();
                serialPort = null;
            }
        }
        /// <summary>
        /// Closes the port if the instance is collected without an explicit Close.
        /// </summary>
        ~VcomCommands()
        {
            Close();
        }

        /// <summary>
        /// Joins the command and each non-empty parameter with single spaces and adds a newline, so
        /// "FILE", "list" goes out as "FILE list\n". It takes no lock, so callers must hold the
        /// mutex.
        /// </summary>
        private void _Command(string cmd, string param0="", string param1 = "", string param2 = "", string param3 = "", string param4 = "")
        {
            try
            {
                if (serialPort != null)
                {
                    var scmd = cmd;
                    if (param0.Length > 0) scmd = scmd+ " "+param0;
                    if (param1.Length > 0) scmd = scmd + " " + param1;
                    if (param2.Length > 0) scmd = scmd + " " + param2;
                    if (param3.Length > 0) scmd = scmd + " " + param3;
                    if (param4.Length > 0) scmd = scmd + " " + param4;
                    scmd += "\n";
                    serialPort.Write(scmd);
                }
            }
            catch
            {
                // Dropping the reference makes the following serialPort checks in callers end
                // their loops.
                serialPort = null;
            }
        }

        /// <summary>
        /// Polls for up to expect_bytes, spending one of timeout ticks per loop and sleeping 10 ms
        /// when nothing is waiting, so 20 ticks give roughly 200 ms. The buffer holds at least 256
        /// bytes, or expect_bytes + 64 for larger requests. Returns a copy of what arrived, or null
        /// if nothing did.
        /// </summary>
        private byte[] ReadAsync(int expect_bytes = 64, int timeout=20)
        {
            byte[] readBuffer = new byte[(expect_bytes>256)?expect_bytes+64:256];
            int recv_bytes = 0;

            while(serialPort!=null && timeout>0 && recv_bytes < expect_bytes)
            {
                int bytesToRead = serialPort.BytesToRead;
                if (bytesToRead>0)
                {
                    serialPort.Read(readBuffer, recv_bytes, bytesToRead > readBuffer.Length - recv_bytes ? readBuffer.Length - recv_bytes : bytesToRead);
                    recv_bytes += bytesToRead;
                    if (recv_bytes >= expect_bytes) break;
                }
                else
                    Thread.Sleep(10);
                timeout--;
            }
            byte[] ret = null;

            if(recv_bytes>0)
            {
                int count = recv_bytes > readBuffer.Length ? readBuffer.Length : recv_bytes;
                ret = new byte[count];
                Array.Copy(readBuffer, 0, ret, 0, count);
            }
            return ret;
        }


        /// <summary>
        /// The send is locked, but the pauses after it are not: 20 ms always, plus 10 ms when
        /// hardwareId is above 0. Returns false once a write failure has dropped the port.
        /// </summary>
        public bool Command(string cmd, string param0 = "", string param1 = "", string param2 = "", string param3 = "", string param4 = "")
        {
            mutex.WaitOne();
            _Command(cmd, param0, param1, param2, param3, param4);
            mutex.ReleaseMutex();
            if (hardwareId > 0) Thread.Sleep(10);
            Thread.Sleep(20);
            return serialPort != null;
        }


        /// <summary>
        /// Sends "TEST" with the argument and returns the reply text up to its zero byte, or ""
        /// when nothing arrives.
        /// </summary>
        public string VcmdTest(string test_str = "test")
        {
            string str = "";
            mutex.WaitOne();
            _Command("TEST", test_str);
            byte[] readBuffer = new byte[256];
            Thread.Sleep(20);
            // Reads up to 68 bytes after a 20 ms wait, until the reply's zero byte has arrived or
            // about 1 s of silence has passed; the reply ends at the first zero byte.
            int bytesRead = 0;
            int retry = 100;
            while (serialPort != null && bytesRead < 4 + 64 && retry > 0 && Array.IndexOf(readBuffer, (byte)0, 0, bytesRead) < 0)
            {
                if (serialPort.BytesToRead > 0)
                    bytesRead += serialPort.Read(readBuffer, bytesRead, 4 + 64 - bytesRead);
                else
                {
                    Thread.Sleep(10);
                    retry--;
                }
            }
            if (bytesRead > 0)
            {
                // The 256-byte buffer starts zeroed and at most 68 bytes are read into it, so a
                // zero byte is always found within it.
                int i = 0;
                while (readBuffer[i] != 0) i++;
                str = System.Text.Encoding.ASCII.GetString(readBuffer, 0, i);
            }
            mutex.ReleaseMutex();
            return str;
        }

        /// <summary>
        /// Requests 256 blocks of 256 bytes with DUMP and writes the 65536 bytes to a fixed file
        /// path in order. Each block is read until all 256 bytes have arrived, with no poll limit.
        /// </summary>
        public void VcmdDump()
        {
            byte[] buf = new byte[256];
            FileStream fs = new FileStream(@"C:\temp\dump.img", FileMode.Create);
            mutex.WaitOne();
            try
            {
                for (int i = 0; i < 65536; i += 256)
                {
                    int count = 256;
                    _Command("DUMP", "1", i.ToString());
                    while (count > 0)
                    {
                        int bytesRead = serialPort.Read(buf, 0, count);
                        if (bytesRead > 0)
                        {
                            fs.Write(buf, 0, bytesRead);
                            count -= bytesRead;
                        }
                        else
                            Thread.Sleep(10);
                    }
                }
            }
            finally
            {
                // A failed read still releases the port and closes the dump.
                mutex.ReleaseMutex();
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Reads a 16-byte parameter block in up to 100 polls. With a version starting with '2',
        /// byte 10 must be 'D' or 'U' and byte 11 must be 'N' or 'P', or null is returned.
        /// </summary>
        public byte[] VcmdReadParameters()
        {
            mutex.WaitOne();
            _Command("SYST", "read");
            if (serialPort != null)
            {
                byte[] readBuffer = new byte[16];
                int rcvd_count = 0;
                int retry = 0;
                while (rcvd_count < 16 && retry < 100)
                {
                    int nBytes = serialPort.BytesToRead;
                    if (nBytes > 0)
                    {
                        if (nBytes > 16 - rcvd_count) nBytes = 16 - rcvd_count;
                        serialPort.Read(readBuffer, rcvd_count, nBytes);
                        rcvd_count += nBytes;
                    }
                    else
                        Thread.Sleep(10);
                    retry++;
                }
                // The lock is released before validation, because the checks below use only the
                // local buffer.
                mutex.ReleaseMutex();
                if (version[0]=='2' && (((readBuffer[10] != 'D') && (readBuffer[10] != 'U')) || ((readBuffer[11] != 'N') && (readBuffer[11] != 'P'))))
                    return null;
                return readBuffer;
            }
            mutex.ReleaseMutex();
            return null;
        }

        /// <summary>
        /// "SYST write" is 10 bytes, so the message is 28 bytes: the command, 16 parameter bytes at
        /// offsets 10 to 25 each sent as '0' plus its value (5 becomes '5'), then CR and LF. Writes
        /// the bytes directly, bypassing _Command.
        /// </summary>
        public void VcmdWriteParameters(byte[] buffer)
        {
            var cmd=System.Text.Encoding.ASCII.GetBytes("SYST write");
            byte[] bytes = new byte[cmd.Length+16+2];
            cmd.CopyTo(bytes, 0);
            for (int i = 0; i < 16; i++)
                bytes[10 + i] = (byte)('0'+buffer[i]);
            bytes[26] = 13;
            bytes[27] = 10;

            mutex.WaitOne();
            serialPort.Write(bytes, 0, bytes.Length);
            Thread.Sleep(20);
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Reads up to frameBufferSize bytes in at most 200 polls, then unpacks them into frame.
        /// Bytes that never arrive stay zero.
        /// </summary>
        public void VcmdReadFrame()
        {
            byte[] readBuffer = new byte[frameBufferSize];
            mutex.WaitOne();
            _Command("FRAM", "r");
            int rcvd_count = 0;
            int retry = 0;
            while (serialPort != null && rcvd_count < frameBufferSize && retry<200)
            {
                int nBytes = serialPort.BytesToRead;
                if (nBytes > 0)
                {
                    if (nBytes > frameBufferSize- rcvd_count) nBytes = frameBufferSize- rcvd_count;
                    serialPort.Read(readBuffer, rcvd_count, nBytes);
                    rcvd_count += nBytes;
                }
                else
                    Thread.Sleep(10);
                retry++;
            }
            mutex.ReleaseMutex();
            for(int r=0;r<rowSize;r++)
            {
                if (hardwareId>0)
                {
                    // Layout with hardwareId above 0: each 96-byte row holds 48 big-endian 16-bit
                    // pixels, so bytes 0x12 0x34 at c = 0 give frame[r, 0] = 0x1234. The first
                    // index is the row.
                    for (int c = 0; c < columnSize; c += 2)
                        frame[r, c >> 1] = (UInt16)((readBuffer[r * columnSize + c] << 8) | readBuffer[r * columnSize + c+1]);
                }
                else
                {
                    // Other layout: each 128-byte row r packs two 4-bit pixels per byte, low
                    // nibble first, so byte 0x3A at c gives frame[2c, r] = 0xA and frame[2c+1, r]
                    // = 3. The first index is x, up to 255.
                    var c = 0;
                    while(c<columnSize)
                    {
                        var a = readBuffer[r * columnSize + c];
                        frame[c * 2, r] = (UInt16)(a & 0xF);
                        frame[c * 2+1, r] = (UInt16)(a >> 4);
                        c += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Without an argument, packs frame with the same layout rules VcmdReadFrame unpacks. A
        /// supplied buffer is sent unchanged and must hold at least frameBufferSize bytes. Either
        /// way the data goes out one columnSize-byte row per write.
        /// </summary>
        public void VcmdWriteFrame(byte[] output=null)
        {
            // stream write to FB
            mutex.WaitOne();
            _Command("FRAME", "w");
            if (output == null)
            {
                byte[] byteBuffer = new byte[frameBufferSize];
                for (int r = 0; r < rowSize; r++)
                {
                    if (hardwareId>0)
                    {
                        for (int c = 0; c < columnSize; c++)
                        {
                            // Odd bytes take the pixel's low byte and even bytes its high byte, so
                            // 0x1234 is sent as 0x12, 0x34.
                            if ((c & 1) == 1)
                                byteBuffer[r * columnSize + c] = (byte)(frame[r, c>>1] &0xFF);
                            else
                                byteBuffer[r * columnSize + c] = (byte)(frame[r, c>>1] >>8);
                        }
                    }
                    else
                    {
                         for (int c = 0; c < columnSize; c++)
                            byteBuffer[r * columnSize + c] = (byte)(frame[c * 2, r] | (frame[c * 2 + 1, r] << 4));
                    }
                }
                for (int s = 0; serialPort != null && s < frameBufferSize; s += columnSize)
                    serialPort.Write(byteBuffer, s, columnSize);
            }
            else {
                for (int s = 0; serialPort != null && s < frameBufferSize; s += columnSize)
                    serialPort.Write(output, s, columnSize);
            }
            mutex.ReleaseMutex();
        }


        /// <summary>
        /// Adds (i &gt;&gt; 8) + (data[i] XOR the low byte of NOT i) for each byte and keeps 16
        /// bits; for example, byte 0x00 at index 0 adds 0xFF, and byte 0xFE at index 1 adds 0.
        /// </summary>
        public int FileCheckSum(ref byte[] data)
        {
            int i;
            int checksum0 = 0;
            for (i = 0; i < data.Length; i++)
            {
                checksum0 = checksum0 + (i>>8) + (data[i] ^ (byte)(~i));
            }
            return checksum0 & 0xFFFF;
        }

        /// <summary>
        /// Accepts 4096 to 256000 bytes. It searches the last 256 bytes for the four-byte marker
        /// "iWIn", followed by a little-endian length and checksum. The data is valid only if the
        /// length equals the marker's offset and the checksum matches the FileCheckSum rule over
        /// the bytes before the marker.
        /// </summary>
        public bool FileFwValidate(ref byte[] data)
        {
            if (data.Length < 4096 || data.Length > 256000) return false;

            int i;
            int mark_index = 0;
            int length0 = 0;
            int checksum0 = 0;
            var checksum = 0;
            // The search stops 11 bytes before the end, so the marker, length and checksum (12
            // bytes) fit; since the search starts at 3840 or more, a mark_index of 0 means not
            // found.
            for (i = data.Length - 256; i < data.Length - 11; i++)
                if ((data[i] == 'i') && (data[i + 1] == 'W') && (data[i + 2] == 'I') && (data[i + 3] == 'n'))
                {
                    mark_index = i;
                    break;
                }
            if (mark_index > 0)
            {
                for (i = 0; i < mark_index; i++)
                {
                    checksum0 = checksum0 + (i >> 8) + (data[i] ^ (byte)(~i));
                }
                checksum0 &= 0xFFFF;
                // Skips the four marker bytes: a marker at 0x1000 needs the length bytes 00 10 00
                // 00.
                i += 4;
                length0 = data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24);
                i += 4;
                checksum = data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24);
                if (mark_index == length0 && checksum == checksum0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends file_cmd and returns the reply text up to its zero byte, or the raw 192+ bytes if
        /// that many arrive first, or "" after delay polls. Each 10 ms sleep uses one poll.
        /// </summary>
        public string VcmdFile(string file_cmd, int delay=20)
        {
            byte[] readBuffer = new byte[256];
            int rcvd_count = 0;
            int rcvd_total = 0;
            mutex.WaitOne();
            _Command(file_cmd);
            while (serialPort != null && delay > 0 && rcvd_total < 192)
            {
                int nBytes = serialPort.BytesToRead > readBuffer.Length ? readBuffer.Length : serialPort.BytesToRead;
                if (nBytes > 0)
                {
                    // The zero-byte search resumes at the start of the newly read bytes, since
                    // earlier bytes were already checked.
                    rcvd_count = rcvd_total;
                    serialPort.Read(readBuffer, rcvd_total, nBytes);
                    rcvd_total += nBytes;
                    if (rcvd_total >= 192)
                    {
                        mutex.ReleaseMutex();
                        return System.Text.Encoding.ASCII.GetString(readBuffer, 0, rcvd_total);
                    }
                    while (rcvd_count < rcvd_total && readBuffer[rcvd_count] != 0)
                    {
                        rcvd_count++;
                    }
                    if (rcvd_count < rcvd_total)
                    {
                        mutex.ReleaseMutex();
                        return System.Text.Encoding.ASCII.GetString(readBuffer, 0, rcvd_count);
                    }
                }
                else
                    Thread.Sleep(10);
                delay--;
            }
            mutex.ReleaseMutex();
            return "";
        }


        /// <summary>
        /// Fetches len bytes in blocks of 8192, each with "FILE read" followed by "FILE next". For
        /// 20000 bytes that is 8192, 8192 and 3616.
        /// </summary>
        public byte[] FileRead(int len)
        {
            byte[] buffer = new byte[len];
            mutex.WaitOne();
            for (int i = 0; i < len; i += 8192)
            {
                int count = (len - i >= 8192) ? 8192 : (len -i);

                _Command("FILE read");
                byte[] chunk = ReadAsync(count, 20);
                // A block that is missing or not of its size fails the whole read.
                if (chunk == null || chunk.Length != count)
                {
                    mutex.ReleaseMutex();
                    return null;
                }
                Array.Copy(chunk, 0, buffer, i, count);
                Thread.Sleep(50);

                _Command("FILE next");
                Thread.Sleep(50);
            }
            mutex.ReleaseMutex();
            return buffer;
        }

        /// <summary>
        /// Gathers the "FILE dir" reply until a chunk contains "***" or 50 polls pass. Splitting on
        /// '*', CR and LF without empties removes the terminator and line breaks, leaving one entry
        /// per name.
        /// </summary>
        public string[] FileDir()
        {
            byte[] buf = new byte[1024];
            int delay = 50;
            string filelist = "";
            Char[] split_chars = new Char[] { '*', '\r', '\n' };
            mutex.WaitOne();
            _Command("FILE dir");
            while (serialPort != null && delay > 0)
            {
                int nBytes = serialPort.BytesToRead;
                if (nBytes > buf.Length) nBytes = buf.Length;
                if (nBytes > 0)
                {
                    serialPort.Read(buf, 0, nBytes);
                    string s = System.Text.Encoding.ASCII.GetString(buf, 0, nBytes);
                    filelist += s;
                    if (s.IndexOf("***") >= 0)
                        break;
                }
                else
                    Thread.Sleep(10);
                delay--;
            }
            mutex.ReleaseMutex();
            return filelist.Split(split_chars, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Sends each 8192-byte block after "FILE write" in 256-byte writes, then pauses 80 ms;
        /// 10000 bytes go as 32 writes, then 7 writes of 256 and one of 16.
        /// </summary>
        public void FileWrite(ref byte[] data)
        {
            mutex.WaitOne();
            for (int i = 0; i < data.Length; i += 8192)
            {
                int count = (data.Length - i >= 8192) ? 8192 : (data.Length - i);

                _Command("FILE write");
                if (serialPort == null) break;

                for (int j = 0; j < count; j += 256)
                {
                    serialPort.Write(data, i+j, (count-j>=256)?256:(count-j));
                }
                Thread.Sleep(80);
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// The total length travels inside the command text, and the data follows in 64-byte writes
        /// without pauses.
        /// </summary>
        public void BurnWrite(ref byte[] data)
        {
            int total_len = data.Length;
            mutex.WaitOne();
            _Command("BURN write "+total_len.ToString());

            for (int j = 0; serialPort != null && j < total_len; j += 64)
            {
                serialPort.Write(data, j, (total_len - j >= 64) ? 64 : (total_len - j));
            }
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Converts one ASCII hex digit: '0'..'9' give 0..9, and anything above '9' is treated as
        /// 'A'..'F', so 'C' (0x43) gives 12.
        /// </summary>
        private static int Hex4(byte x)
        {
            if (x > 0x39) return (byte)(10 + x - 0x41);
            return (byte)(x - 0x30);
        }

        /// <summary>
        /// Turns pairs of hex characters into bytes, so "3F" becomes 0x3F; an odd trailing
        /// character is dropped, so 53 bytes yield 26.
        /// </summary>
        private static byte[] ConvertCatalog(byte[] data)
        {
            int len = data.Length;
            byte[] cat = new byte[len / 2];
            for (int i = 0; i < len / 2; i++)
                cat[i] = (byte)((Hex4(data[2 * i]) << 4) + Hex4(data[2 * i + 1]));
            return cat;
        }

        /// <summary>
        /// Reads the catalog as hex text, then for each set bit i in its first 204 bits asks the
        /// device about file i. Bits are taken LSB first, so i = 10 is byte 1, bit 2. The catalog
        /// ID is the high nibble of byte 0x19, above bits 200 to 203.
        /// </summary>
        public string FileList()
        {
            mutex.WaitOne();
            _Command("FILE", "list");
            string flist = "\n";
            byte[] cat = ReadAsync(53, 20);
            if (cat != null && cat.Length >= 52)
            {
                int i, num_files;
                byte[] cat_data = ConvertCatalog(cat);
                num_files = 0;
                for (i = 0; i < 204; i++)
                {
                    if ((cat_data[i >> 3] & (1 << (i & 7))) !=0)
                    {
                        // VcmdFile takes the mutex again on this thread; a .NET Mutex is reentrant
                        // for its owner, and each WaitOne is matched by a ReleaseMutex.
                        VcmdFile("FILE use "+i.ToString(),30);
                        flist += VcmdFile("FILE info",30) + "\n";
                        num_files++;
                    }
                }
                flist += "\nFile Number: " + num_files.ToString() + "\n";
                flist += "Catalog ID: " + (cat_data[0x19] >> 4).ToString() + "\n";
            }
            mutex.ReleaseMutex();
            return flist;
        }
    }
}
