using Xunit;

namespace Tests
{
    /// <summary>
    /// OledCmd's sync, eject and disk on a generation-1 board, whose USB disk is the first drive
    /// under 4 MiB (stubs/board-disk.sh, as root).
    /// </summary>
    public class Generation1Tests : System.IDisposable
    {
        readonly Board board = new Board("1.01.00");

        public void Dispose() => board.Dispose();

        [Fact]
        public void SyncFlushesTheDisk()
        {
            Assert.Equal("Flushed: /oled\n\n", board.OledCmdOnDisk("sync").Output);
            // A drive that is not ready, listed first, is passed over (board-disk.sh reads this
            // variable; no other test runs it).
            System.Environment.SetEnvironmentVariable("NOT_READY_DRIVE", "1");
            try
            {
                Assert.Equal("Flushed: /oled\n\n", board.OledCmdOnDisk("sync").Output);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("NOT_READY_DRIVE", null);
            }
        }

        [Fact]
        public void EjectFlushesTheDisk()
        {
            Assert.Equal("Flushed (eject): /oled\n\n", board.OledCmdOnDisk("eject").Output);
        }

        [Fact]
        public void DiskRunsTheLineOnTheDisk()
        {
            board.OledCmdOnDisk("disk", "touch", "a");
            Assert.Equal("a\n\n", board.OledCmdOnDisk("disk", "ls").Output);
        }
    }
}
