/*
 * Runs the OledCmd program as a dotnet process against a Board and compares its printed output,
 * and sometimes its exit code, with what each command should produce. xUnit makes a new class
 * instance per test, so each test gets a fresh Board from the field, and Dispose releases it.
 * WriteFile puts input files in the board's directory, and Lines turns output into comparable
 * lines. Two tests instead build their own Board from a function that maps each sent line to reply
 * pieces, with null meaning no reply.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// OledCmd's commands against a generation-2 board stand-in.
    /// </summary>
    public class OledCmdTests : IDisposable
    {
        readonly Board board = new Board();

        public void Dispose() => board.Dispose();

        /// <summary>
        /// Splits on '\n', drops empty entries and trims '\0' and '\r' at both ends of each line,
        /// so "OK\0\r\n\n" gives just "OK".
        /// </summary>
        string[] Lines(params string[] args) =>
            board.OledCmd(args).Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim('\0', '\r')).ToArray();

        string WriteFile(string name, byte[] data)
        {
            System.IO.File.WriteAllBytes(board.File(name), data);
            return board.File(name);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Equal("Usage: OledCmd <COMMAND|disk|sync|eject> <PARAMETERS> ...\n", board.OledCmd().Output);
        }

        [Fact]
        public void NoBoardFoundIsNotReady()
        {
            // Runs OledCmdDll through Run rather than through OledCmd, and the program must report
            // not ready and exit with 1.
            var result = board.Run("dotnet", new[] { Board.OledCmdDll, "TEST", "x" }, null);
            Assert.Equal("OLED Virtual COM is not ready!\n", result.Output);
            Assert.Equal(1, result.ExitCode);
        }

        [Fact]
        public void SystWriteThenReadShowsTheLowBitsOfEachValue()
        {
            // Parameter 15 gets 300, but only the low byte survives, so 300 - 256 = 44 reads back.
            board.OledCmd(new[] { "SYST", "write" }.Concat(Enumerable.Range(0, 15).Select(i => i.ToString())).Append("300").ToArray());
            string[] expected = Enumerable.Range(0, 15).Select(i => i + ": " + i).Append("15: 44").ToArray();
            Assert.Equal(expected, Lines("SYST", "read"));
        }

        [Fact]
        public void TestEchoes()
        {
            Assert.Equal(new[] { "Receive: hello" }, Lines("TEST", "hello"));
        }

        [Fact]
        public void FcsPrintsChecksumAndLength()
        {
            string file = WriteFile("two", new byte[] { 0x00, 0xFF });
            // The checksum prints in hex and adds each byte's index, so 0x00 + 0 + 0xFF + 1 =
            // 0x100.
            Assert.Equal(new[] { "File: " + file, "Checksum: 100, Length: 2" }, Lines("FCS", file));
            // index / 256 counts too: 257 zero bytes sum to 0x7F80 + 0x100.
            file = WriteFile("zeros", new byte[257]);
            Assert.Equal("Checksum: 8080, Length: 257", Lines("FCS", file)[1]);
            // A missing file gives no output and exit code 0.
            var missing = board.OledCmd("FCS", board.File("missing"));
            Assert.Equal(("", 0), missing);
        }

        [Fact]
        public void FileWriteStoresTheFileUnderB()
        {
            string file = WriteFile("cat.gbm", Board.Random(20000));
            board.OledCmd("FILE", "write", file);
            Assert.Equal(new[] { "0,B:\\cat.gbm,20000" }, Lines("FILE", "dir"));
            Assert.Contains("B:\\cat.gbm,size:20000,sum:OK", Lines("FILE", "list"));
        }

        [Fact]
        public void FileWriteSendsOnlyTheFirstTwoMebibytes()
        {
            byte[] data = Board.Random(3000000);
            board.OledCmd("FILE", "write", WriteFile("big", data));
            // The 3000000 bytes are cut to 2097152 (2 × 1024 × 1024), and read writes exactly that
            // prefix to the given name plus ".dmp".
            Assert.Equal(new[] { "0,B:\\big,2097152" }, Lines("FILE", "dir"));
            Assert.Contains("B:\\big,size:2097152,sum:OK", Lines("FILE", "list"));
            board.OledCmd("FILE", "use", "0");
            board.OledCmd("FILE", "read", board.File("back"));
            Assert.Equal(data.Take(2097152), System.IO.File.ReadAllBytes(board.File("back.dmp")));
        }

        [Fact]
        public void FileDirAndListShowEachFile()
        {
            board.OledCmd("FILE", "write", WriteFile("a", Board.Random(10)));
            board.OledCmd("FILE", "write", WriteFile("b", Board.Random(20)));
            Assert.Equal(new[] { "0,B:\\a,10", "1,B:\\b,20" }, Lines("FILE", "dir"));
            // After the entries, list adds the file count and the catalog ID, which is 0 on a new
            // board.
            Assert.Equal(new[] { "B:\\a,size:10,sum:OK", "B:\\b,size:20,sum:OK", "File Number: 2", "Catalog ID: 0" }, Lines("FILE", "list"));
        }

        [Fact]
        public void FileUseThenReadDumpsTheStoredBytes()
        {
            // Before any use, read prints nothing, exits 0 and writes no dump.
            var nothing = board.OledCmd("FILE", "read", board.File("none"));
            Assert.Equal(("", 0), nothing);
            Assert.False(System.IO.File.Exists(board.File("none.dmp")));

            // 20000 bytes go in chunks of 8192, 8192 and 3616, both ways.
            byte[] data = Board.Random(20000);
            board.OledCmd("FILE", "write", WriteFile("a", Board.Random(5)));
            board.OledCmd("FILE", "write", WriteFile("b", data));
            // use takes the dir index, so 1 is the second file written; 7 has no file and gets
            // ERR.
            Assert.Equal(new[] { "OK" }, Lines("FILE", "use", "1"));
            board.OledCmd("FILE", "read", board.File("out"));
            Assert.Equal(data, System.IO.File.ReadAllBytes(board.File("out.dmp")));
            Assert.Equal(new[] { "ERR" }, Lines("FILE", "use", "7"));
        }

        [Fact]
        public void FileRepliesInPiecesAreReadWhole()
        {
            using Board pieces = new Board(line => line switch
            {
                "TEST version" => new[] { "2.01.00\0" },
                "FILE info" => new[] { "B:\\cat,size:", "20000,sum:OK\0" },
                _ => null
            });
            // Only the second piece ends in '\0', and the program must join the two pieces into
            // one line.
            Assert.Equal(("B:\\cat,size:20000,sum:OK\n", 0), pieces.OledCmd("FILE", "info"));
        }

        [Fact]
        public void FileReadWithAMissingOrShortChunkDumpsNothing()
        {
            // Counts FILE read requests, so the first loop pass gets a short chunk and the second
            // gets none.
            int reads = 0;
            using Board broken = new Board(line => line switch
            {
                "TEST version" => new[] { "2.01.00\0" },
                "FILE info" => new[] { "B:\\cat,size:100,sum:OK\0" },
                // 50 of the 100 bytes the first time, nothing the second.
                "FILE read" => ++reads == 1 ? new[] { new string('x', 50) } : null,
                _ => null
            });
            foreach (string name in new[] { "short", "missing" })
            {
                Assert.Equal(("", 0), broken.OledCmd("FILE", "read", broken.File(name)));
                Assert.False(System.IO.File.Exists(broken.File(name + ".dmp")));
            }
        }

        [Fact]
        public void FileInitEmptiesTheFlash()
        {
            board.OledCmd("FILE", "write", WriteFile("a", Board.Random(10)));
            // init answers OK and leaves dir empty, and an unknown subcommand gets ERR.
            Assert.Equal(new[] { "OK" }, Lines("FILE", "init"));
            Assert.Empty(Lines("FILE", "dir"));
            Assert.Equal(new[] { "ERR" }, Lines("FILE", "bogus"));
        }

        [Fact]
        public void BurnWriteThenStatusReportsTheImage()
        {
            // Without an image, BURN answers ERR; after a write, both BURN and BURN status give OK
            // with the image length.
            Assert.Equal(new[] { "ERR" }, Lines("BURN"));
            board.OledCmd("BURN", "write", WriteFile("fw.img", Board.Random(5000)));
            Assert.Equal(new[] { "OK 5000" }, Lines("BURN"));
            Assert.Equal(new[] { "OK 5000" }, Lines("BURN", "status"));
        }

        [Fact]
        public void OtherLinesAreSentAsTheyAre()
        {
            // These lines go to the board unchanged, and their effect shows only in what SYST read
            // reports.
            board.OledCmd("ADDM", "5");
            board.OledCmd("SYST", "ROTATE", "1");
            board.OledCmd("STOP");
            string[] parameters = Lines("SYST", "read");
            Assert.Equal(new[] { "0: 1", "1: 100", "2: 1", "3: 5", "4: 1" }, parameters.Take(5));
            board.OledCmd("ADDM", "18");
            Assert.Equal("4: 0", Lines("SYST", "read")[4]);
        }
    }
}
