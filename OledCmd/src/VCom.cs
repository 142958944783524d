/*
 * Drives a USB board over a virtual serial port with text commands. The constructor calls
 * Reconnect, which finds the port through WMI, takes a drive under 4 MiB as the board storage,
 * opens the port at 921600 baud and asks for the firmware version; an empty answer closes the port
 * again. Most commands go through _Command as one space-joined line ending in a newline, and
 * replies are polled from the port with 10 ms sleeps. The frame array is shared by the frame read
 * and write methods, and file transfers move data in 8192-byte chunks between FILE commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Management;

namespace OledCmd
{
	class VCom
	{
		private SerialPort	serialPort;
		public string		storagePath;
		public string		version;
		public DriveInfo	storageDev;

		/// <summary>
		/// Returns the text between the first '(' and ')' of the caption of the first matching PnP
		/// entity, or null. The storage fields are set only here, as a side effect, when a small
		/// drive exists.
		/// </summary>
		public string FindComPort()
		{
			ManagementObjectSearcher searcher =
				new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

			List<ManagementObject> list = new List<ManagementObject>();
			foreach (ManagementObject queryObj in searcher.Get())
			{
				string device_id = queryObj["DeviceID"].ToString();
				// Check for known VendorID and ProductID
				if (device_id.Contains("PID_DC01")
					// Check for com port device caption
					&& queryObj["Caption"].ToString().Contains("(COM"))
				{
					foreach (DriveInfo drive_info in DriveInfo.GetDrives())
					{
						try
						{
							// The first drive under 4 MiB (4,194,304 bytes) is taken as the board
							// storage. A drive that throws on TotalSize, such as one not ready, is
							// skipped.
							if (drive_info.TotalSize < (4096 * 1024))
							{
								storageDev = drive_info;
								storagePath = drive_info.Name;
								break;
							}
						}
						catch
						{
						}
					}
					// Return available COM port. (e.g. "COM5")
					return queryObj["Caption"].ToString().Split('(')[1].Split(')')[0];
				}
			}
			// Return NULL when Board was not found.
			return null;
		}

		/// <summary>
		/// True from a Reconnect that got a version answer until Close; it does not probe the
		/// board.
		/// </summary>
		public bool ComReady()
		{
			if (serialPort == null)
				return false;
			return true;
		}

		/// <summary>
		/// When a port name is passed, discovery is skipped, so the storage fields keep whatever
		/// they held before.
		/// </summary>
		public void Reconnect(string com = null)
		{
			if (com == null)
				com = FindComPort();
			if (com != null)
			{
				serialPort = new SerialPort(com);
				serialPort.BaudRate = 921600;		// Communication speed : 921600 BPS
				serialPort.Parity = Parity.None;	// Communication parity : Not use
				serialPort.StopBits = StopBits.One;	// Stop bit : 1 Stop bit
				serialPort.DataBits = 8;			// Data bits : 8 
				serialPort.Handshake = Handshake.None;
				serialPort.Open();
				version = VcmdTest("version"); // query Firmware version
				if (version.Length == 0)
					Close(); // No answer: the board is not ready.
				else if (version[0] == '2')
					storagePath = @"B:\"; // Firmware v2 does not have drive info.
			}
		}

		/// <summary>
		/// 64 rows by 256 columns, one 4-bit value per byte; the serial side packs two columns into
		/// each byte.
		/// </summary>
		public byte[,]	frame = new byte[64, 256];

		/* Constructor */
		public VCom()
		{
			// serialPort is always null in a new object, so construction always tries to connect.
			if(serialPort == null)
			{
				Reconnect(null);
			}
		}

		public void	Close()
		{
			if (serialPort != null)
			{
				serialPort.Close();
				serialPort = null;
			}
		}

		~VCom()
		{
			Close();
		}

		/// <summary>
		/// Empty parameters are skipped, not sent as extra spaces: ("FILE", "", "x") sends "FILE
		/// x\n". Nothing is sent while the port is closed, and any write exception ends the process
		/// with code 1.
		/// </summary>
		void _Command(string cmd, string param0 = "", string param1 = "",
			string param2 = "", string param3 = "", string param4 = "")
		{
			try
			{
				if (serialPort != null)
				{
					string str_cmd = cmd;
					if (param0.Length > 0)
						str_cmd += (" " + param0);
					if (param1.Length > 0)
						str_cmd += (" " + param1);
					if (param2.Length > 0)
						str_cmd += (" " + param2);
					if (param3.Length > 0)
						str_cmd += (" " + param3);
					if (param4.Length > 0)
						str_cmd += (" " + param4);
					str_cmd += "\n";
					serialPort.Write(str_cmd);
				}
			}
			catch
			{
				System.Environment.Exit(1); // stop running if USB disconnected.
			}
		}

		/// <summary>
		/// timeout counts loop passes, and each empty poll sleeps 10 ms, so the default gives about
		/// 1 s without data. Returns null when nothing arrived, otherwise just the bytes read,
		/// which may be fewer than expected.
		/// </summary>
		byte[] ReadAsync(int expect_bytes = 64, int timeout = 100)
		{
			// The buffer is at least 64 bytes larger than expected, or 256, so a read that
			// overshoots expect_bytes a little still fits; a longer one is cut to the buffer.
			byte[] array_buf = new byte[(expect_bytes > 256) ? (expect_bytes + 64) : 256];
			int rd_cnt = 0;
			while (timeout > 0 && rd_cnt < expect_bytes)
			{
				int bytes = serialPort.BytesToRead;
				if (bytes > 0)
				{
					if (bytes > array_buf.Length - rd_cnt) bytes = array_buf.Length - rd_cnt;
					serialPort.Read(array_buf, rd_cnt, bytes);
					rd_cnt += bytes;
					if (rd_cnt >= expect_bytes) break;
				}
				else
					Thread.Sleep(10);
				timeout--;
			}
			byte[] data = null;
			if (rd_cnt > 0)
			{
				data = new byte[rd_cnt];
				Array.Copy(array_buf, 0, data, 0, rd_cnt);
			}
			return data;
		}

		/// <summary>
		/// The 20 ms pause gives the board time before the next command.
		/// </summary>
		public void Command(string cmd, string param0 = "", string param1 = "",
			string param2 = "", string param3 = "", string param4 = "")
		{
			_Command(cmd, param0, param1, param2, param3, param4);
			Thread.Sleep(20);
		}

		public string VcmdTest(string test_str = "test")
		{
			_Command("TEST", test_str);
			byte[] rcv_buf = new byte[256];
			Thread.Sleep(20);
			int rcv_cnt = 0;
			int retry = 100;
			// Reads until the reply's zero byte has arrived, or about 1 s of silence has passed;
			// the reply is cut at it.
			while (rcv_cnt < 68 && retry > 0 && Array.IndexOf(rcv_buf, (byte)0, 0, rcv_cnt) < 0)
			{
				if (serialPort.BytesToRead > 0)
					rcv_cnt += serialPort.Read(rcv_buf, rcv_cnt, 68 - rcv_cnt);
				else
				{
					Thread.Sleep(10);
					retry--;
				}
			}
			int i = 0;
			// The buffer starts zeroed and takes at most 68 bytes, so this scan always stops, at
			// rcv_cnt when no zero byte came; an empty reply yields "".
			while (rcv_buf[i] != 0)
				i++;
			return ASCIIEncoding.ASCII.GetString(rcv_buf, 0, i);
		}

		public void VcmdDump()
		{
			byte[] rcv_buf = new byte[256];
			FileStream fs = new FileStream(@"C:\temp\dump.img", FileMode.Create);
			// 256 DUMP commands of 256 bytes each write 65536 bytes; each block waits until all
			// its bytes are read.
			for (int addr = 0; addr < 65536; addr += 256)
			{
				int rcv_cnt = 256;
				_Command("DUMP", "1", addr.ToString());
				while (rcv_cnt > 0)
				{
					int rd_cnt = serialPort.Read(rcv_buf, 0, rcv_cnt);
					if (rd_cnt > 0)
					{
						fs.Write(rcv_buf, 0, rd_cnt);
						rcv_cnt -= rd_cnt;
					}
					else
						Thread.Sleep(10);
				}
			}
			fs.Flush();
			fs.Close();
		}

		public byte[] VcmdReadParameters()
		{
			byte[] rcv_buf = new byte[16];
			_Command("SYST", "read");
			int rcv_cnt = 0;
			int retry = 0;
			// retry counts every pass, so the wait ends after 150 passes even while data flows.
			// Bytes not received stay zero in the returned 16.
			while (rcv_cnt < 16 && retry < 150)
			{
				int rd_cnt = serialPort.BytesToRead;
				if (rd_cnt > 0)
				{
					if (rd_cnt > 16 - rcv_cnt) rd_cnt = 16 - rcv_cnt;
					serialPort.Read(rcv_buf, rcv_cnt, rd_cnt);
					rcv_cnt += rd_cnt;
				}
				else
					Thread.Sleep(10);
				retry++;
			}
			return rcv_buf;
		}

		public void VcmdWriteParameters(byte[] buffer)
		{
			byte[] transmitter_buffer = ASCIIEncoding.ASCII.GetBytes("SYST write");
			// 10 bytes of "SYST write", 16 digit bytes and CR LF make 28. Each value is sent as
			// '0' plus it: 3 gives '3', 10 gives ':'.
			byte[] tx_data = new byte[28];
			transmitter_buffer.CopyTo(tx_data, 0);
			for (int i = 0; i < 16; i++)
				tx_data[10 + i] = (byte)('0' + buffer[i]);
			tx_data[26] = 13;
			tx_data[27] = 10;
			serialPort.Write(tx_data, 0, 28);
			Thread.Sleep(20);
		}

		public void VcmdReadFrame()
		{
			byte[] rcv_buf = new byte[128];
			_Command("FRAM", "r");
			for (int y = 0; y < 64; y++)
			{
				int rcv_cnt = 128;
				while (rcv_cnt > 0)
				{
					int rd_cnt = serialPort.Read(rcv_buf, 0, rcv_cnt);
					if (rd_cnt > 0)
						rcv_cnt -= rd_cnt;
					else
						Thread.Sleep(10);
				}
				// Row 32 is read rotated by one byte: column pair 0 comes from byte 127 and pair 1
				// from byte 0.
				int ofs = (y == 32) ? 1 : 0;
				for (int x = 0; x < 128; x++)
				{
					int data = rcv_buf[(x - ofs) & 127];
					// The low nibble holds the even column, the high nibble the odd one.
					frame[y, 2 * x + 0] = (byte)(data & 15);
					frame[y, 2 * x + 1] = (byte)(data >> 4);
				}
			}
		}

		public void VcmdWriteFrame(byte[] output = null)
		{
			_Command("FRAME", "w");
			if (output == null)
			{
				byte[] tx_buf = new byte[128];
				for (int y = 0; y < 64; y++)
				{
					for (int x = 0; x < 128; x++)
						tx_buf[x] = (byte)(frame[y, 2 * x + 0] | (frame[y, 2 * x + 1] << 4));
					serialPort.Write(tx_buf, 0, 128);
				}
			}
			else
			{
				for (int y = 0; y < 64; y++)
					serialPort.Write(output, y*128, 128);
			}
		}

		/// <summary>
		/// Each byte adds its value XOR the low byte of its inverted index, plus index/256, and
		/// only 16 bits are kept. For {0x00, 0x01}: (0 ^ 0xFF) + (1 ^ 0xFE) = 255 + 255 = 510.
		/// </summary>
		public int FileCheckSum(ref byte[] data)
		{
			int checksum = 0;
			for (int i = 0; i < data.Length; i++)
			{
				checksum += (i >> 8);
				checksum += (data[i] ^ ((byte)~i));
			}
			return (checksum & 0xffff);
		}

		public string VcmdFile(string file_cmd, int delay = 20)
		{
			byte[] rcv_buf = new byte[256];
			int last_cnt = 0;
			int rcv_cnt = 0;
			_Command(file_cmd);
			// delay counts every pass, read or idle. The reply ends at its first zero byte, which
			// is dropped; 192 or more bytes are returned whole, and a timeout returns "".
			while (delay > 0 && rcv_cnt < 192)// 192 bytes max response
			{
				int rd_cnt = serialPort.BytesToRead;
				if (rd_cnt > 0)
				{
					last_cnt = rcv_cnt;
					serialPort.Read(rcv_buf, rcv_cnt, rd_cnt);
					rcv_cnt += rd_cnt;
					if (rcv_cnt >= 192)
						return ASCIIEncoding.ASCII.GetString(rcv_buf, 0, rcv_cnt);
					while (last_cnt < rcv_cnt && rcv_buf[last_cnt] != 0)
						last_cnt++;
					if (last_cnt < rcv_cnt)
						return ASCIIEncoding.ASCII.GetString(rcv_buf, 0, last_cnt);
				}
				else
					Thread.Sleep(10);
				delay--;
			}
			return "";
		}

		public byte[] FileRead()
		{
			string response = VcmdFile("FILE info");
			string[] fields = response.Split(',');
			if (fields == null || fields.Length <= 2)
				return null;
			// The size is the text after the first ':' of the second comma field: "x,size:20000,y"
			// gives 20000, read as chunks of 8192, 8192 and 3616.
			int fsize = int.Parse(fields[1].Split(':')[1]);
			byte[] data = new byte[fsize];
			for (int p = 0; p < fsize; p += 8192)
			{
				_Command("FILE read");
				int count = (fsize - p) >= 8192 ? 8192 : (fsize - p);
				byte[] buf = ReadAsync(count);
				// A chunk that is missing or not of its size fails the whole read.
				if (buf == null || buf.Length != count)
					return null;
				buf.CopyTo(data, p);
				_Command("FILE next");
				Thread.Sleep(80);
			}
			return data;
		}

		public string[] FileDir()
		{
			byte[] rcv_buf = new byte[1024];
			int retry = 50;
			string str = "";
			char[] seperator = new char[] { '*', '\r', '\n' };
			_Command("FILE dir");
			// Collects text until a segment holds "***" or 50 passes go by; the final split on
			// '*', CR and LF drops empty entries.
			while (retry > 0)
			{
				int rd_cnt = serialPort.BytesToRead;
				if (rd_cnt > 0)
				{
					if (rd_cnt > rcv_buf.Length) rd_cnt = rcv_buf.Length;
					serialPort.Read(rcv_buf, 0, rd_cnt);
					string seg = ASCIIEncoding.ASCII.GetString(rcv_buf, 0, rd_cnt);
					str += seg;
					if (seg.IndexOf("***") >= 0) break;
				}
				else
					Thread.Sleep(10);
				retry--;
			}
			return str.Split(seperator, StringSplitOptions.RemoveEmptyEntries);
		}

		public void FileWrite(ref byte[] data)
		{
			Console.WriteLine("start");
			// Each chunk of up to 8192 bytes gets its own "FILE write" and is sent in 256-byte
			// writes: 10000 bytes go as 8192 then 1808, the second as seven 256-byte writes and
			// one of 16.
			for (int p = 0; p < data.Length; p += 8192)
			{
				int fsize = ((data.Length - p) >= 8192) ? 8192 : (data.Length - p);
				_Command("FILE write");
				for (int i = 0; i < fsize; i += 256)
				{
					serialPort.Write(data, (p + i), ((fsize - i) >= 256) ? 256 : (fsize - i));
				}
				Console.WriteLine(p);
				Thread.Sleep(80);
			}
		}

		public void BurnWrite(ref byte[] data)
		{
			int cnt = data.Length;
			// The byte count goes with the command, then the data follows in 64-byte writes with
			// no pause.
			_Command("BURN write " + cnt.ToString());
			for (int i = 0; i < cnt; i += 64)
				serialPort.Write(data, i, (cnt - i) >= 64 ? 64 : (cnt - i));
		}

		/// <summary>
		/// Maps an uppercase hex digit to its value: 'A' gives 10, '7' gives 7.
		/// </summary>
		private static int Hex4(byte x)
		{
			if (x > '9')
				return (byte)(10 + x - 'A');
			return (byte)(x - '0');
		}

		private static byte[] ConvertCatalog(byte[] data)
		{
			int len = data.Length;
			// Two hex characters make one byte ("3F" gives 0x3F); an odd last character is
			// dropped.
			byte[] outb = new byte[len/2];
			for (int i = 0; i < len/2; i++)
				outb[i] = (byte)((Hex4(data[2 * i]) << 4) + Hex4(data[2 * i + 1]));
			return outb;
		}

		public string FileList()
		{
			_Command("FILE", "list");
			string str = "\n";
			byte[] rcv_buf = ReadAsync(53);
			int rcv_cnt = (rcv_buf == null) ? 0 : rcv_buf.Length;
			// 52 hex characters give the 26 bytes the loop needs: bits 0 to 203 reach
			// list_buf[25], and its high nibble is printed as the catalog ID.
			if (rcv_cnt >= 52)
			{
				byte[] list_buf = ConvertCatalog(rcv_buf);
				int cnt = 0;
				for (int i = 0; i < 204; i++)
					if ((list_buf[i>>3] & (1 << (i & 7))) != 0)
					{
						// Each set bit selects file i with FILE use, then its FILE info line is
						// added to the report.
						VcmdFile("FILE use " + i.ToString(), 30);
						str += VcmdFile("FILE info", 30) + "\n";
						cnt++;
					}
				str += ("\nFile Number: " + cnt.ToString() + "\n");
				str += ("Catalog ID: " + (list_buf[25] >> 4).ToString() + "\n");
			}
			return str;
		}
	}
}
