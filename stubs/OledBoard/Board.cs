// Stand-in for the OLED display board (a USB device, not rebuilt here). It speaks the board's
// serial protocol on one end of a socat pty pair and answers from what it holds in memory: its
// 16 parameter bytes, its frame, its 204 flash file slots with their catalog id, and the last
// firmware image sent to it.
// Usage: OledBoard <port> <version> [disk folder]
//   version: e.g. "2.01.00" (generation 2, 256x64) or "2.01.00,1" (hardware id 1, 176x48); its
//   first character is the generation. The disk folder (generation 1) is where FRAME l loads from.
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

class Board
{
    static readonly byte[] NewParameters = { 0, 100, 1, 0, 1, 0, 0, 1, 0, 0, (byte)'U', (byte)'P', 0, 0, 0, 0 };
    const int Slots = 204;
    const int Chunk = 8192;

    class FlashFile
    {
        public string Name;
        public byte[] Data;
        public int Received;
        public int Sum;
        public bool SumOk;
    }

    readonly Stream port;
    // Reads go through a buffer: byte by byte from the port, a 100-character line took over 100 ms.
    readonly Stream input;
    readonly string version;
    readonly string disk;
    readonly byte[] parameters = (byte[])NewParameters.Clone();
    readonly byte[] frame;
    readonly FlashFile[] flash = new FlashFile[Slots];
    int current = -1;
    int position;
    int catalog;
    byte[] image;

    Board(Stream port, string version, string disk)
    {
        this.port = port;
        input = new BufferedStream(port);
        this.version = version;
        this.disk = disk;
        int comma = version.IndexOf(',');
        int hardwareId = comma > 0 ? int.Parse(version.Substring(comma + 1)) : 0;
        frame = new byte[hardwareId > 0 ? 16896 : 8192];
    }

    static void Main(string[] args)
    {
        SerialPort serial = new SerialPort(args[0]);
        serial.Open();
        Console.WriteLine("ready");
        new Board(serial.BaseStream, args[1], args.Length > 2 ? args[2] : null).Run();
    }

    byte ReadByte()
    {
        int b = input.ReadByte();
        if (b < 0)
            Environment.Exit(0);
        return (byte)b;
    }

    byte[] ReadBytes(int count)
    {
        byte[] data = new byte[count];
        for (int done = 0; done < count;)
        {
            int n = input.Read(data, done, count - done);
            if (n <= 0)
                Environment.Exit(0);
            done += n;
        }
        return data;
    }

    /// <summary>
    /// One command line without its line end. "SYST write" comes back as soon as its 10
    /// characters are in, since its 16 raw bytes follow with no space or line end.
    /// </summary>
    string ReadCommand()
    {
        StringBuilder line = new StringBuilder();
        while (true)
        {
            byte b = ReadByte();
            if (b == '\n')
                return line.ToString().TrimEnd('\r');
            line.Append((char)b);
            if (line.ToString() == "SYST write")
                return "SYST write";
        }
    }

    void Reply(string text)
    {
        Send(Encoding.ASCII.GetBytes(text + "\0"));
    }

    void Send(byte[] data)
    {
        port.Write(data, 0, data.Length);
        port.Flush();
    }

    void Run()
    {
        while (true)
        {
            string line = ReadCommand();
            try
            {
                Handle(line);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                // A malformed line is ignored.
            }
        }
    }

    void Handle(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        string rest = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1) : "";
        switch (words[0])
        {
            case "TEST":
                Reply(rest == "version" ? version : rest);
                break;
            case "SYST":
                Syst(words);
                break;
            case "ADDM":
                int mode = int.Parse(words[1]);
                if (mode <= 17)
                    parameters[3] = (byte)mode;
                parameters[4] = (byte)(mode == 18 ? 0 : 1);
                break;
            case "CLEA":
                Array.Clear(frame);
                break;
            case "FRAM":
            case "FRAME":
                Frame(words, rest);
                break;
            case "FILE":
                Files(words, line);
                break;
            case "BURN":
                Burn(words);
                break;
        }
    }

    void Syst(string[] words)
    {
        if (words.Length < 2)
            return;
        if (words[1] == "write")
        {
            byte[] data = ReadBytes(18);
            for (int i = 0; i < 16; i++)
                parameters[i] = (byte)(data[i] - '0');
        }
        else if (words[1] == "read")
            Send(parameters);
        else if (words.Length > 2 && words[1] == "FORMAT" && words[2] == "RESET")
        {
            NewParameters.CopyTo(parameters, 0);
            Array.Clear(flash);
            current = -1;
            catalog = 0;
        }
        else if (words.Length > 2 && int.TryParse(words[2], out int value))
        {
            switch (words[1])
            {
                case "ROTATE": parameters[0] = (byte)value; break;
                case "CONTRAST": parameters[1] = (byte)value; break;
                case "OLED": parameters[2] = (byte)value; break;
                case "UDISK":
                    parameters[10] = (byte)(value == 1 ? 'U' : 'D');
                    parameters[11] = (byte)(value == 1 ? 'P' : 'N');
                    break;
            }
        }
    }

    void Frame(string[] words, string rest)
    {
        if (words.Length < 2)
            return;
        if (words[1] == "w")
            ReadBytes(frame.Length).CopyTo(frame, 0);
        else if (words[1] == "r")
            Send(frame);
        else if (words[1] == "l")
        {
            string path = rest.Substring(2);
            byte[] data = null;
            if (version[0] == '2')
                data = flash.FirstOrDefault(f => f != null && f.Name == "B:\\" + path)?.Data;
            else if (disk != null)
            {
                string file = Path.Combine(disk, path.Replace('\\', '/'));
                if (File.Exists(file))
                    data = File.ReadAllBytes(file);
            }
            if (data != null)
                Array.Copy(data, frame, Math.Min(data.Length, frame.Length));
        }
    }

    static int CheckSum(byte[] data)
    {
        int sum = 0;
        for (int i = 0; i < data.Length; i++)
            sum += (i >> 8) + (data[i] ^ (byte)~i);
        return sum & 0xFFFF;
    }

    void Files(string[] words, string line)
    {
        string word = words.Length > 1 ? words[1] : "";
        FlashFile file = current >= 0 ? flash[current] : null;
        switch (word)
        {
            case "new":
                // FILE new <checksum hex> <length> <name>; the name may hold spaces.
                string[] fields = line.Split(' ', 5);
                int slot = Array.FindIndex(flash, f => f != null && f.Name == fields[4]);
                if (slot < 0)
                    slot = Array.IndexOf(flash, null);
                if (slot < 0)
                {
                    Reply("ERR full");
                    break;
                }
                flash[slot] = new FlashFile
                {
                    Name = fields[4],
                    Sum = int.Parse(fields[2], NumberStyles.HexNumber),
                    Data = new byte[int.Parse(fields[3])]
                };
                // An empty file is complete at once.
                flash[slot].SumOk = flash[slot].Data.Length == 0 && flash[slot].Sum == 0;
                current = slot;
                position = 0;
                Reply("OK " + slot);
                break;
            case "write":
                if (file == null)
                    break;
                int count = Math.Min(Chunk, file.Data.Length - file.Received);
                ReadBytes(count).CopyTo(file.Data, file.Received);
                file.Received += count;
                if (file.Received == file.Data.Length)
                    file.SumOk = CheckSum(file.Data) == file.Sum;
                break;
            case "use":
                if (words.Length > 2 && int.TryParse(words[2], out int use) && use >= 0 && use < Slots && flash[use] != null)
                {
                    current = use;
                    position = 0;
                    Reply("OK");
                }
                else
                    Reply("ERR");
                break;
            case "info":
                position = 0;
                Reply(file == null ? "none" : file.Name + ",size:" + file.Data.Length + ",sum:" + (file.SumOk ? "OK" : "BAD"));
                break;
            case "read":
                if (file != null)
                    Send(file.Data.Skip(position).Take(Chunk).ToArray());
                break;
            case "next":
                position += Chunk;
                break;
            case "dir":
                StringBuilder dir = new StringBuilder();
                for (int i = 0; i < Slots; i++)
                    if (flash[i] != null)
                        dir.Append(i + "," + flash[i].Name + "," + flash[i].Data.Length + "\r\n");
                Send(Encoding.ASCII.GetBytes(dir + "***"));
                break;
            case "list":
                byte[] bits = new byte[26];
                for (int i = 0; i < Slots; i++)
                    if (flash[i] != null)
                        bits[i >> 3] |= (byte)(1 << (i & 7));
                bits[25] |= (byte)(catalog << 4);
                Reply(Convert.ToHexString(bits));
                break;
            case "del":
                if (file == null)
                {
                    Reply("ERR");
                    break;
                }
                flash[current] = null;
                current = -1;
                Reply("OK");
                break;
            case "save":
                catalog = (catalog + 1) % 16;
                Reply("OK");
                break;
            case "init":
                Array.Clear(flash);
                current = -1;
                catalog = 0;
                Reply("OK");
                break;
            default:
                Reply("ERR");
                break;
        }
    }

    void Burn(string[] words)
    {
        if (words.Length > 2 && words[1] == "write")
            image = ReadBytes(int.Parse(words[2]));
        else if (words.Length == 1 || words[1] == "status")
            Reply(image != null ? "OK " + image.Length : "ERR");
    }
}
