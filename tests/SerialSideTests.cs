/*
 * Joins OLEDProject's VcomCommands, SpiFlash and ConfigFiles to a Board, then checks what their
 * methods return and leave behind: version and frame geometry, frames, parameters, firmware
 * checks, flash files and scripts. Every test calls Connect first. Connect stores the Board,
 * points PNP_DEVICES at it and only then builds VcomCommands, whose port is already ready when the
 * constructor returns. SpiFlash and ConfigFiles share that same instance by ref. Some tests pass a
 * function that maps each sent line to reply pieces, to make replies that are split, malformed or
 * missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OLEDProject;
using Xunit;

namespace Tests
{
    /// <summary>
    /// OLEDProject's serial side, VcomCommands, SpiFlash and ConfigFiles as they are, joined as
    /// MainWindow joins them, against a generation-2 board stand-in (or a board played by the test)
    /// found through PNP_DEVICES.
    /// </summary>
    public class SerialSideTests : IDisposable
    {
        Board board;
        VcomCommands vcommand;
        SpiFlash files;

        void Connect(string version = "2.01.00") => Connect(new Board(version));

        /// <summary>
        /// PNP_DEVICES is set before VcomCommands is built, because ComReady already holds right
        /// after its constructor.
        /// </summary>
        void Connect(Board board)
        {
            this.board = board;
            Environment.SetEnvironmentVariable("PNP_DEVICES", board.Pnp);
            vcommand = new VcomCommands();
            files = new SpiFlash(ref vcommand);
        }

        /// <summary>
        /// Closes the port before the Board goes, and ?. covers a test that stops before Connect
        /// sets the fields.
        /// </summary>
        public void Dispose()
        {
            vcommand?.Close();
            board?.Dispose();
        }

        /// <summary>
        /// With no suffix the panel is 256 × 64 at 4 bits a pixel, giving 8192 bytes; with ",1" it
        /// is 176 × 48 at 2 bytes a pixel, giving 176 × 48 × 2 = 16896.
        /// </summary>
        [Theory]
        [InlineData("2.01.00", 0, 256, 64, 8192)]
        [InlineData("2.01.00,1", 1, 176, 48, 16896)]
        public void ConnectingReadsTheVersionAndSetsTheGeometry(string version, int hardwareId, int width, int height, int frameSize)
        {
            Connect(version);
            Assert.True(vcommand.ComReady());
            Assert.Equal(version, vcommand.version);
            Assert.Equal("B:\\", vcommand.storagePath);
            Assert.Equal(hardwareId, vcommand.hardwareId);
            Assert.Equal((width, height, frameSize), (vcommand.oledWidth, vcommand.oledHeight, vcommand.frameBufferSize));
        }

        /// <summary>
        /// A frame in the board's layout (the .gbm layout) reads back as the window's .gbm reader
        /// unpacks it, and that frame written from vcommand.frame reads back the same.
        /// </summary>
        [Theory]
        [InlineData("2.01.00")]
        [InlineData("2.01.00,1")]
        public void FramesKeepTheGbmLayout(string version)
        {
            Connect(version);
            byte[] gbm = Board.Random(vcommand.frameBufferSize);
            vcommand.VcmdWriteFrame(gbm);
            vcommand.VcmdReadFrame();
            // The array is 256 by 64 for both versions, so a smaller panel leaves the rest of it
            // 0.
            UInt16[,] expected = new UInt16[256, 64];
            for (int r = 0; r < vcommand.rowSize; r++)
                for (int c = 0; c < vcommand.columnSize; c++)
                {
                    byte b = gbm[r * vcommand.columnSize + c];
                    // Two bytes make one value, with the even-column byte high: 0x12 then 0x34
                    // give 0x1234 at [r, c / 2].
                    if (vcommand.hardwareId > 0)
                        expected[r, c >> 1] |= (UInt16)((c & 1) == 1 ? b : b << 8);
                    else
                    {
                        // One byte holds two 4-bit values, low nibble first: 0xA3 gives 3 at [2c,
                        // r] and 0xA at [2c + 1, r], with the row as the second index.
                        expected[c << 1, r] = (UInt16)(b & 0x0F);
                        expected[(c << 1) + 1, r] = (UInt16)(b >> 4);
                    }
                }
            Assert.Equal(expected, vcommand.frame);

            vcommand.Command("CLEA");
            // The write takes null once the readback has filled vcommand.frame; Array.Clear then
            // empties that frame, so only the board's reply can make it equal expected again.
            vcommand.VcmdWriteFrame(null);
            Array.Clear(vcommand.frame);
            vcommand.VcmdReadFrame();
            Assert.Equal(expected, vcommand.frame);
        }

        [Fact]
        public void AMalformedVersionLeavesThePortClosed()
        {
            Connect(new Board(line => line == "TEST version" ? new[] { "2.01.00,x\0" } : null));
            Assert.False(vcommand.ComReady());
            // COM5 is followed to its final target, and no descriptor in /proc/self/fd may point
            // there, so the failed connect left the port closed.
            string pty = File.ResolveLinkTarget(board.File("COM5"), true).FullName;
            Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget == pty);
        }

        [Fact]
        public void MissingRepliesFailWithoutHoldingThePort()
        {
            int reads = 0;
            // 50 of the 100 bytes the first time, nothing the second; no catalog.
            Connect(new Board(line => line == "TEST version" ? new[] { "2.01.00\0" }
                : line == "FILE read" && ++reads == 1 ? new[] { new string('x', 50) } : null));
            // A short chunk and no chunk both give null; afterwards STOP must return within 5 s on
            // another thread, so neither failure left anything waiting on the port.
            Assert.Null(vcommand.FileRead(100));
            Assert.Null(vcommand.FileRead(100));
            Assert.Equal("\n", vcommand.FileList());
            Assert.True(Task.Run(() => vcommand.Command("STOP")).Wait(5000));
        }

        [Fact]
        public void ParametersReadBackOnlyWithTheDiskMark()
        {
            Connect();
            // 218 goes out as '0' + 218 = 10, a line end inside the data.
            byte[] parameters = { 1, 218, 0, 17, 0, 3, 0, 1, 2, 0, (byte)'D', (byte)'N', 0, 0, 0, 0 };
            vcommand.VcmdWriteParameters(parameters);
            Assert.Equal(parameters, vcommand.VcmdReadParameters());

            // Bytes 10 and 11 must read 'D' and 'N', and changing either one alone makes the
            // readback null.
            parameters[10] = (byte)'X';
            vcommand.VcmdWriteParameters(parameters);
            Assert.Null(vcommand.VcmdReadParameters());
            parameters[10] = (byte)'U';
            parameters[11] = (byte)'X';
            vcommand.VcmdWriteParameters(parameters);
            Assert.Null(vcommand.VcmdReadParameters());
        }

        /// <summary>
        /// Puts a trailer 100 bytes from the end: "iWIn", the body length, then the body's
        /// checksum. The deltas skew the length or the checksum to build images that must fail.
        /// </summary>
        byte[] Firmware(int length, int lengthDelta = 0, int checksumDelta = 0)
        {
            byte[] image = Board.Random(length);
            int mark = length - 100;
            byte[] body = image.Take(mark).ToArray();
            Encoding.ASCII.GetBytes("iWIn").CopyTo(image, mark);
            BitConverter.GetBytes(mark + lengthDelta).CopyTo(image, mark + 4);
            BitConverter.GetBytes(vcommand.FileCheckSum(ref body) + checksumDelta).CopyTo(image, mark + 8);
            return image;
        }

        [Fact]
        public void FirmwareCheckFollowsItsRule()
        {
            Connect();
            // 4096 and 256000 pass while 4095 and 256001 fail, so both length limits are
            // inclusive.
            foreach (int length in new[] { 4096, 256000 })
            {
                byte[] image = Firmware(length);
                Assert.True(vcommand.FileFwValidate(ref image));
            }
            foreach (byte[] bad in new[] { Firmware(5000, checksumDelta: 1), Firmware(5000, lengthDelta: 1), Firmware(4095), Firmware(256001) })
            {
                byte[] image = bad;
                Assert.False(vcommand.FileFwValidate(ref image));
            }
        }

        [Fact]
        public void SpiFlashWritesAndReadsAFileOverOneChunk()
        {
            Connect();
            // The 20000 bytes span more than one 8192-byte chunk. Exist gives the dir index, or -1
            // when the name is absent, and an absent file reads as an empty array.
            byte[] data = Board.Random(20000);
            files.Write("B:\\slides\\cat", ref data);
            Assert.Equal(0, files.Exist("B:\\slides\\cat"));
            Assert.Equal(data, files.Read("B:\\slides\\cat"));
            Assert.Contains("B:\\slides\\cat,size:20000,sum:OK", vcommand.FileList());

            Assert.Equal(-1, files.Exist("B:\\dog"));
            Assert.Empty(files.Read("B:\\dog"));
        }

        [Fact]
        public void SpiFlashReadsAnInfoReplyThatComesInPieces()
        {
            // The dir listing ends in "***" and the info reply comes in two pieces, yet Read must
            // still return the five bytes.
            Connect(new Board(line => line switch
            {
                "TEST version" => new[] { "2.01.00\0" },
                "FILE dir" => new[] { "0,B:\\cat,5\r\n***" },
                "FILE use 0" => new[] { "OK\0" },
                "FILE info" => new[] { "B:\\cat,size:", "5,sum:OK\0" },
                "FILE read" => new[] { "hello" },
                _ => null
            }));
            Assert.Equal(Encoding.ASCII.GetBytes("hello"), files.Read("B:\\cat"));
        }

        [Fact]
        public void SpiFlashFindsSlidesPastOneKibibyteOfListing()
        {
            Connect();
            byte[] data = Board.Random(10);
            // Twenty 101-character names make a listing well over 1024 bytes, and all of them must
            // come back in write order.
            string[] names = Enumerable.Range(0, 20).Select(i => i + new string('x', 100)).ToArray();
            foreach (string name in names)
                files.Write("B:\\slides\\" + name, ref data);
            Assert.Equal(names, files.FindSlides("B:\\slides"));
        }

        [Fact]
        public void SpiFlashKeepsOneCopyOfAName()
        {
            Connect();
            byte[] first = Encoding.ASCII.GetBytes("Hello World!");
            byte[] second = Encoding.ASCII.GetBytes("Bye");
            files.Write("B:\\default.txt", ref first);
            // A second write to the same name replaces it, leaving one entry at index 0 with
            // length 3.
            files.Write("B:\\default.txt", ref second);
            Assert.Equal(new[] { "0,B:\\default.txt,3" }, vcommand.FileDir());
            Assert.Equal(second, files.Read("B:\\default.txt"));
        }

        [Fact]
        public void SpiFlashFindsSlidesAndTheVideoAndDeletes()
        {
            Connect();
            byte[] data = Board.Random(10);
            foreach (string name in new[] { "B:\\slides\\cat", "B:\\SlidesShow.scr", "B:\\slides\\dog" })
                files.Write(name, ref data);
            // SlidesShow.scr does not count as a slide. GetVideoFile gives "" until a .gav file
            // exists, then that file's path.
            Assert.Equal(new[] { "cat", "dog" }, files.FindSlides(vcommand.storagePath + "slides"));
            Assert.Equal("", files.GetVideoFile());

            files.Write("B:\\clip.gav", ref data);
            Assert.Equal("B:\\clip.gav", files.GetVideoFile());

            files.Delete("B:\\slides\\cat");
            // Deleting an absent name must not throw.
            files.Delete("B:\\slides\\none");
            Assert.Equal(new[] { "dog" }, files.FindSlides(vcommand.storagePath + "slides"));
            Assert.Equal(-1, files.Exist("B:\\slides\\cat"));
        }

        [Fact]
        public void ScriptsWithAShortFirstWordStillParse()
        {
            Connect();
            ConfigFiles config = new ConfigFiles(ref vcommand, ref files);
            // GO has only two letters, yet both updates must still succeed and pick up SLEEP 9,
            // SLIDE's 2 and 3, and FONT 2.
            Assert.True(config.SlidesShowUpdate("GO 1\nSLEEP 9\nSLIDE a 2 3\n"));
            Assert.True(config.TextShowUpdate("GO 1\nFONT 2\n"));
            Assert.Equal((9, 2, 3, 2), (config.slides_interval, config.slides_mode, config.slides_fading, config.text_font));
            // The stored scripts are read again as the window program starts.
            config = new ConfigFiles(ref vcommand, ref files);
            Assert.Equal((9, 2), (config.slides_interval, config.text_font));
        }

        [Fact]
        public void SaveInfoMovesTheCatalogIdOn()
        {
            Connect();
            // Each SaveInfo raises the catalog ID by one from 0, so two calls give 2.
            files.SaveInfo();
            files.SaveInfo();
            Assert.Contains("Catalog ID: 2", vcommand.FileList());
        }
    }
}
