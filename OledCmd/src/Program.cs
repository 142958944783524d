/*
 * Sends command-line requests to an OLED device through a VCom object, after first checking that
 * it is ready; if it is not, prints a message and exits with code 1. The first argument picks the
 * branch. sync, eject and disk start local processes against the device's storage path, but only
 * when the version string starts with '1'. SYST, TEST and FCS call VCom directly. FILE and BURN
 * are taken only when the version starts with '2'. Any argument set that matches no branch is
 * joined with spaces and passed to Command.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace OledCmd
{
    class Program
    {
        /// <summary>
        /// Created once at the start of Main; every branch below uses this same instance.
        /// </summary>
        private static VCom vcmd;
        
        static void Main(string[] args)
        {
            
            vcmd = new VCom();
            if (vcmd.ComReady())
            {
                if (args.Length == 0)
                {
                    Console.WriteLine("Usage: OledCmd <COMMAND|disk|sync|eject> <PARAMETERS> ...");
                }
                else if ((args[0] == "sync" || args[0] == "eject") && vcmd.storagePath != null && vcmd.version[0] == '1')
                {
                    // Runs sync.exe from the current directory with -e for eject and -r for sync,
                    // followed by the storage path. Reading standard output to the end blocks
                    // until the process closes its output.
                    Process sp = new Process();
                    sp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    sp.StartInfo.FileName = "sync.exe";
                    if(args[0] == "eject") sp.StartInfo.Arguments = "-e ";
                    else sp.StartInfo.Arguments = "-r ";
                    sp.StartInfo.Arguments += vcmd.storagePath;
                    sp.StartInfo.WorkingDirectory = ".";
                    sp.StartInfo.RedirectStandardOutput = true;
                    sp.StartInfo.UseShellExecute = false;
                    sp.Start();
                    Console.WriteLine(sp.StandardOutput.ReadToEnd());
                }
                else if (args[0] == "disk" && vcmd.storagePath != null && vcmd.version[0] == '1')
                {
                    Process sp = new Process();
                    sp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    sp.StartInfo.FileName = "cmd.exe";
                    // Every word after "disk" is rejoined and run by cmd.exe in the storage
                    // directory; for example "disk dir /w" becomes "/C dir /w".
                    sp.StartInfo.Arguments = "/C "+string.Join(" ", args, 1, args.Length - 1);
                    sp.StartInfo.WorkingDirectory = vcmd.storagePath;
                    sp.StartInfo.RedirectStandardOutput = true;
                    sp.StartInfo.UseShellExecute = false;
                    sp.Start();
                    Console.WriteLine(sp.StandardOutput.ReadToEnd());
                }
                else if (args.Length == 2 && args[0] == "SYST" && args[1] == "read")
                {
                    byte[] result = vcmd.VcmdReadParameters();
                    // Prints each returned byte as "index: value".
                    for (int a = 0; a < result.Length; a++) Console.WriteLine(a + ": " + result[a]);
                }
                else if (args.Length == 18 && args[0] == "SYST" && args[1] == "write")
                {
                    byte[] data = new byte[16];
                    // Arguments 2 to 17 supply the 16 values. The int-to-byte cast keeps only the
                    // low 8 bits, so 300 is stored as 44, and non-numeric text makes int.Parse
                    // throw.
                    for (int a = 0; a < 16; a++) data[a] = (byte)int.Parse(args[2 + a]);
                    vcmd.VcmdWriteParameters(data);
                }
                else if (args.Length >= 2 && args[0] == "TEST")
                {
                    // Rejoins all words after TEST into one string before sending it.
                    Console.WriteLine("Receive: " + vcmd.VcmdTest(string.Join(" ", args, 1, args.Length - 1)));
                }
                else if (args.Length >= 2 && args[0] == "FCS")
                {
                    if (!File.Exists(args[1])) return;
                    // Reads the whole file into memory, then prints its checksum as hex of at
                    // least two digits, together with the length.
                    FileStream fs = new FileStream(args[1], FileMode.Open);
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, (int)fs.Length);
                    int cs = vcmd.FileCheckSum(ref data);
                    Console.WriteLine("File: " + args[1]);
                    Console.WriteLine("Checksum: " + cs.ToString("X2") + ", Length: " + fs.Length);
                    fs.Close();
                }
                else if (args.Length >= 2 && args[0] == "FILE" && vcmd.version[0] == '2')
                {
                    if (args[1] == "write" && args.Length >= 3)
                    {
                        if (!File.Exists(args[2])) return;
                        FileStream fs = new FileStream(args[2], FileMode.Open);
                        // Caps the upload at 2097152 bytes. A 3,000,000-byte file sends only its
                        // first 2097152 bytes, and the checksum and length below describe just
                        // that part.
                        int cnt = (int)fs.Length < 2097152 ? (int)fs.Length : 2097152;
                        byte[] data = new byte[cnt];
                        fs.Read(data, 0, cnt);
                        int cs = vcmd.FileCheckSum(ref data);
                        // Announces the upload as "FILE new <checksum> <length> B:\<name>" with
                        // timeout 20. The 100 ms pause separates this announcement from the data
                        // sent by FileWrite.
                        vcmd.VcmdFile("FILE new " + cs.ToString("X2") + " " + cnt + " B:\\" + Path.GetFileName(args[2]), 20);
                        System.Threading.Thread.Sleep(100);
                        vcmd.FileWrite(ref data);
                        Console.WriteLine("Write File: " + Path.GetFileName(args[2]));
                        Console.WriteLine("Length: " + cnt + ", Checksum: " + cs.ToString("X2"));
                        fs.Close();
                    }
                    else if (args[1] == "read" && args.Length >= 3)
                    {
                        // A null result writes nothing; otherwise the data goes to the given name
                        // with ".dmp" appended.
                        byte[] data = vcmd.FileRead();
                        if (data != null)
                        {
                            FileStream fs = new FileStream(args[2] + ".dmp", FileMode.Create);
                            fs.Write(data, 0, data.Length);
                            fs.Flush();
                            fs.Close();
                            Console.WriteLine("Read File then dump to: " + args[2] + ".dmp");
                        }
                    }
                    else if (args[1] == "dir")
                    {
                        string[] dir = vcmd.FileDir();
                        foreach (string s in dir) Console.WriteLine(s);
                    }
                    else if (args[1] == "list")
                    {
                        Console.WriteLine(vcmd.FileList());
                    }
                    else
                    {
                        // Other FILE subcommands are forwarded as the full argument line,
                        // including "FILE". "init" gets timeout 50 instead of 20.
                        int timeout = 20;
                        string arg = string.Join(" ", args, 0, args.Length);
                        if (args[1] == "init") timeout = 50;
                        Console.WriteLine(vcmd.VcmdFile(arg, timeout));
                    }
                }
                else if (args[0] == "BURN" && vcmd.version[0] == '2')
                {
                    if (args.Length >= 3 && args[1] == "write")
                    {
                        if (!File.Exists(args[2])) return;
                        // Sends the whole file through BurnWrite with no checksum announcement;
                        // any other BURN form sends just "BURN".
                        FileStream fs = new FileStream(args[2], FileMode.Open);
                        byte[] data = new byte[fs.Length];
                        fs.Read(data, 0, (int)fs.Length);
                        vcmd.BurnWrite(ref data);
                        Console.WriteLine("Write File: " + Path.GetFileName(args[2]));
                        fs.Close();
                    }
                    else Console.WriteLine(vcmd.VcmdFile("BURN", 20));
                }
                else
                {
                    // Also catches commands that failed a version or argument-count check above;
                    // for example, "FILE dir" on a version '1' device ends up here.
                    string arg = string.Join(" ", args, 0, args.Length);
                    vcmd.Command(arg, "", "", "", "", "");
                }
            }
            else
            {
                Console.WriteLine("OLED Virtual COM is not ready!");
                // Exit code 1 marks that the device was not ready.
                Environment.Exit(1);
            }
        }
    }
}
