using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// The board stand-in started by stubs/start-board.sh in a folder of its own, and OledCmd run
    /// against it as a user runs it: the built OledCmd.dll with dotnet, PNP_DEVICES and stubs/ on
    /// PATH.
    /// </summary>
    public sealed class Board : IDisposable
    {
        public static readonly string Root = FindRoot();
        static readonly string Stubs = Path.Combine(Root, "stubs");
        // tests/bin/<configuration>/net10.0: OledCmd is built in the same configuration.
        public static readonly string OledCmdDll = Path.Combine(Root, "OledCmd", "bin",
            Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory))), "net10.0", "OledCmd.dll");

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "oled-" + Guid.NewGuid().ToString("N"));
        public readonly string Pnp;
        SerialPort port;

        public Board(string version = "2.01.00")
        {
            Pnp = Run("bash", new[] { Path.Combine(Stubs, "start-board.sh"), Dir, version }, null).Output.Trim();
        }

        /// <summary>
        /// A board played by the test in place of the stand-in, on the same pty pair: each command
        /// line gets the pieces that answer gives for it (none for null), sent 50 ms apart.
        /// </summary>
        public Board(Func<string, string[]> answer)
        {
            Directory.CreateDirectory(Dir);
            Process socat = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + File("COM5"), "pty,raw,echo=0,link=" + File("board") });
            System.IO.File.WriteAllText(File("pids"), socat.Id + "\n");
            while (!System.IO.File.Exists(File("board")) || !System.IO.File.Exists(File("COM5")))
                Thread.Sleep(100);
            port = new SerialPort(File("board"));
            port.Open();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        foreach (string piece in answer(port.ReadLine()) ?? new string[0])
                        {
                            port.Write(piece);
                            Thread.Sleep(50);
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Pnp = File("pnp");
            System.IO.File.WriteAllText(Pnp, "USB\\VID_0416&PID_DC01\\OLED0\tUSB Serial Device (" + File("COM5") + ") (COM5)\n");
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(dir, "OLED.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public string File(string name) => Path.Combine(Dir, name);

        public static byte[] Random(int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        public (string Output, int ExitCode) OledCmd(params string[] args)
        {
            return Run("dotnet", args.Prepend(OledCmdDll), Pnp);
        }

        /// <summary>
        /// OledCmd run with the board's USB disk (the folder "disk") as the first small drive.
        /// </summary>
        public (string Output, int ExitCode) OledCmdOnDisk(params string[] args)
        {
            return Run("sh", new[] { Path.Combine(Stubs, "board-disk.sh"), File("disk"), "dotnet", OledCmdDll }.Concat(args), Pnp);
        }

        public (string Output, int ExitCode) Run(string program, IEnumerable<string> args, string pnp)
        {
            ProcessStartInfo start = new ProcessStartInfo(program)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = Directory.Exists(Dir) ? Dir : Root
            };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["PNP_DEVICES"] = pnp ?? File("none");
            using Process process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(120000))
                process.Kill(true);
            process.WaitForExit();
            return (output.Result, process.ExitCode);
        }

        public void Dispose()
        {
            port?.Close();
            foreach (string pid in System.IO.File.ReadAllLines(File("pids")))
                try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (ArgumentException) { }
            Directory.Delete(Dir, true);
        }
    }
}
