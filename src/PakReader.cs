/*
 * Reads the package layout the merger writes without changing the file. ReadFile scans the index
 * from the first record for a name, case-insensitively, and returns that entry's bytes, inflating
 * zlib data. GetMd5Map collects each entry's stored MD5 as lowercase hex. Both methods open the
 * file anew on each call, skip the product block by its length field, and stop at the first
 * malformed record instead of throwing.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace MineFen
{
    /// <summary>
    /// 只读解包 client.pak（格式与合并器同源）。
    /// </summary>
    internal static class PakReader
    {
        /// <summary>按条目名（不区分大小写）读出解压后的原始字节；找不到返回 null。</summary>
        public static byte[] ReadFile(string pakPath, string name)
        {
            // A missing file, or a header without the GAME_PACK tag, yields null rather than an
            // exception.
            if (!File.Exists(pakPath)) return null;
            Encoding gbk = Encoding.GetEncoding(936);
            using (FileStream fs = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hdr = ReadAt(fs, 0, 45);
                if (Encoding.ASCII.GetString(hdr, 0, 9) != "GAME_PACK") return null;
                int indexOffset = BitConverter.ToInt32(hdr, 29);
                int fileCount = BitConverter.ToInt32(hdr, 37);
                // The index spans from its offset to the end of the file.
                byte[] idx = ReadAt(fs, indexOffset, (int)(fs.Length - indexOffset));
                int p = 0;
                int rootBytesLen = BitConverter.ToInt32(idx, 0);
                // Skips the product block of 4 + length + 12 bytes; an implausible length leaves p
                // at 0.
                if (rootBytesLen >= 0 && rootBytesLen <= 260 && 4 + rootBytesLen + 12 <= idx.Length)
                    p = 4 + rootBytesLen + 12;
                for (int i = 0; i < fileCount; i++)
                {
                    // 44 is the 4-byte name length plus the 40-byte tail; a record that does not
                    // fit ends the scan, and the method returns null.
                    if (p + 44 > idx.Length) break;
                    int nl = BitConverter.ToInt32(idx, p);
                    if (nl <= 0 || nl > 1024 || p + 4 + nl + 40 > idx.Length) break;
                    string entryName = gbk.GetString(idx, p + 4, nl);
                    int rec = p + 4 + nl;
                    int offset = BitConverter.ToInt32(idx, rec);
                    int packed = BitConverter.ToInt32(idx, rec + 4);
                    int unpacked = BitConverter.ToInt32(idx, rec + 8);
                    // p moves to the next record before the name test, so non-matching entries are
                    // skipped without reading their data; the first match wins.
                    p = rec + 40;
                    if (!string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)) continue;
                    byte[] body = ReadAt(fs, offset, packed);
                    // Equal sizes with a body that does not start with 0x78, or is shorter than 2
                    // bytes, mean the entry is stored uncompressed: a 5-byte entry with both sizes
                    // 5 that starts with 0x41 is returned as read.
                    if (packed == unpacked && (packed < 2 || body[0] != 0x78)) return body;
                    // The view skips the 2-byte zlib header and the 4-byte Adler-32 trailer; the
                    // trailer is not checked.
                    using (MemoryStream ms = new MemoryStream(body, 2, body.Length - 6))
                    using (DeflateStream df = new DeflateStream(ms, CompressionMode.Decompress))
                    using (MemoryStream outS = new MemoryStream(unpacked > 0 ? unpacked : 0))
                    {
                        byte[] b = new byte[65536];
                        int n;
                        while ((n = df.Read(b, 0, b.Length)) > 0) outS.Write(b, 0, n);
                        return outS.ToArray();
                    }
                }
                return null;
            }
        }

        /// <summary>条目名 (不区分大小写) → MD5 小写 hex 的表；读不出时返回已读到的部分。</summary>
        public static Hashtable GetMd5Map(string pakPath)
        {
            // Keys are case-insensitive; a name repeated in the index keeps the last MD5.
            Hashtable map = new Hashtable(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(pakPath)) return map;
                Encoding gbk = Encoding.GetEncoding(936);
                using (FileStream fs = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hdr = ReadAt(fs, 0, 45);
                    if (Encoding.ASCII.GetString(hdr, 0, 9) != "GAME_PACK") return map;
                    int indexOffset = BitConverter.ToInt32(hdr, 29);
                    int fileCount = BitConverter.ToInt32(hdr, 37);
                    // An index offset outside the file returns the empty map.
                    if (indexOffset <= 0 || indexOffset >= fs.Length) return map;
                    byte[] idx = ReadAt(fs, indexOffset, (int)(fs.Length - indexOffset));
                    int p = 0;
                    int rootBytesLen = BitConverter.ToInt32(idx, 0);
                    if (rootBytesLen >= 0 && rootBytesLen <= 260 && 4 + rootBytesLen + 12 <= idx.Length)
                        p = 4 + rootBytesLen + 12;
                    for (int i = 0; i < fileCount; i++)
                    {
                        if (p + 44 > idx.Length) break;
                        int nl = BitConverter.ToInt32(idx, p);
                        if (nl <= 0 || nl > 1024 || p + 4 + nl + 40 > idx.Length) break;
                        string entryName = gbk.GetString(idx, p + 4, nl);
                        int rec = p + 4 + nl;
                        StringBuilder hex = new StringBuilder(32);
                        // The MD5 sits 24 bytes into the tail, after six 4-byte fields; each byte
                        // becomes two lowercase hex digits.
                        for (int j = 0; j < 16; j++) hex.Append(idx[rec + 24 + j].ToString("x2"));
                        map[entryName] = hex.ToString();
                        p = rec + 40;
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than requested, and throws if the stream ends
        /// first.
        /// </summary>
        private static byte[] ReadAt(Stream s, int offset, int count)
        {
            byte[] buf = new byte[count];
            s.Position = offset;
            int pos = 0;
            while (pos < count)
            {
                int n = s.Read(buf, pos, count - pos);
                if (n <= 0) break;
                pos += n;
            }
            if (pos < count) throw new EndOfStreamException();
            return buf;
        }
    }
}
