/*
 * Checks the pak archive round trip and the DDS decoder: PakMerger.Merge folds a folder into a
 * pak, PakReader reads entries back by path, and Dds.Load turns a hand-built DDS byte array into a
 * bitmap. Each test works in its own folder from Temp.Folder, so pak files never carry over
 * between tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using MineFen;
using Xunit;

namespace Launcher.Tests
{
    public class PakAndDdsTests
    {
        [Fact]
        public void MergeReplacesEntriesIgnoringCaseAndKeepsTheRest()
        {
            string dir = Temp.Folder();
            string pak = Path.Combine(dir, "game_client.pak");
            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
            Directory.CreateDirectory(Path.Combine(a, "Data"));
            // The second source spells the folder and the file in other cases, so the merge must
            // treat data\X.TXT as the same entry as Data\x.txt.
            Directory.CreateDirectory(Path.Combine(b, "data"));
            File.WriteAllText(Path.Combine(a, "Data", "x.txt"), "old x");
            File.WriteAllText(Path.Combine(a, "keep.txt"), "keep");
            PakMerger.Merge(pak, a, null);
            File.WriteAllText(Path.Combine(b, "data", "X.TXT"), "new x");
            int last = -1;
            PakMerger.Merge(pak, b, p => last = p);
            Assert.Equal(100, last);
            // Two entries, not three, proves the replacement; the lookup below with yet another
            // casing proves that reads ignore case too.
            Assert.Equal(2, PakReader.GetMd5Map(pak).Count);
            Assert.Equal("new x", Encoding.ASCII.GetString(PakReader.ReadFile(pak, "DATA\\x.txt")));
            Assert.Equal("keep", Encoding.ASCII.GetString(PakReader.ReadFile(pak, "keep.txt")));
            Assert.Null(PakReader.ReadFile(pak, "missing.txt"));
        }

        [Fact]
        public void MergeRefusesAFileThatIsNoPakAndLeavesIt()
        {
            string dir = Temp.Folder();
            string pak = Path.Combine(dir, "game_client.pak");
            File.WriteAllText(pak, new string('z', 100));
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            File.WriteAllText(Path.Combine(dir, "in", "a.txt"), "a");
            // A hundred 'z' bytes are not a pak, so Merge throws, and the assertions after it
            // check that the file was not rewritten and that GetMd5Map reports no entries instead
            // of throwing.
            Assert.Throws<InvalidDataException>(() => PakMerger.Merge(pak, Path.Combine(dir, "in"), null));
            Assert.Equal(new string('z', 100), File.ReadAllText(pak));
            Assert.Empty(PakReader.GetMd5Map(pak));
        }

        /// <summary>A 2x1 uncompressed 32-bit DDS: blue, then half-transparent red (BGRA in the file).</summary>
        internal static byte[] TinyDds()
        {
            byte[] dds = new byte[128 + 8];
            Encoding.ASCII.GetBytes("DDS ").CopyTo(dds, 0);
            int[] header = { 124, 0x100F, 1, 2, 8, 0, 1 };
            // Header ints are written in machine byte order right after the four-byte magic; the
            // pixel format block starts at offset 76 and the pixels at 128.
            for (int i = 0; i < header.Length; i++) BitConverter.GetBytes(header[i]).CopyTo(dds, 4 + i * 4);
            int[] format = { 32, 0x41, 0, 32, 0xFF0000, 0xFF00, 0xFF, unchecked((int)0xFF000000) };
            for (int i = 0; i < format.Length; i++) BitConverter.GetBytes(format[i]).CopyTo(dds, 76 + i * 4);
            BitConverter.GetBytes(0x1000).CopyTo(dds, 108);
            // Each pixel is stored B, G, R, A: 0,0,255,128 becomes FromArgb(128,255,0,0), the
            // second colour asserted below.
            new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 }.CopyTo(dds, 128);
            return dds;
        }

        [Fact]
        public void DdsLoadGivesSizeAndColours()
        {
            using (Bitmap img = (Bitmap)Dds.Load(TinyDds()))
            {
                Assert.Equal(new Size(2, 1), img.Size);
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), img.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(128, 255, 0, 0), img.GetPixel(1, 0));
            }
        }
    }
}
