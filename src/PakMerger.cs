/*
 * Merges every file under a folder into an existing package, or builds a new one, with folder
 * files replacing same-named entries regardless of case. Merge parses the old header and index
 * into Entry objects, adds a freshly compressed Entry for each folder file, sorts by name and
 * writes a temporary package: a header with a zero index offset, the data region, the index, then
 * the backfilled offset. Unchanged entries are copied byte for byte from the old package, so its
 * stream stays open until writing ends. Verify rereads the temporary file before it replaces the
 * original, and any exception deletes the temporary file.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MineFen
{
    /// <summary>
    /// client.pak 合并打包器。
    ///
    /// 格式：
    ///   0   固定头 45 字节，字段均为小端：
    ///       +0   char[9] "GAME_PACK"
    ///       +9   u8  = 0
    ///       +10  i32 根包类型字节长 (=11)
    ///       +14  char[11] "NORMAL_TYPE"
    ///       +25  i32 = 104          保留
    ///       +29  i32 = 索引偏移（数据区之后）
    ///       +33  i32 = 16454        保留
    ///       +37  i32 = 文件条目数
    ///       +41  i32 = 0            保留
    ///   45  数据区：每个文件的 zlib 压缩数据，紧密相接、无任何间隔
    ///   索引（紧接数据区末尾）：
    ///       i32 产品名字节数 + 产品名、i32 0、i32 0、i32 时间戳（最后一次构建时间）
    ///       每个文件：i32 名字长 + 名字 + 40 字节尾部
    ///                 （偏移 | 压缩长 | 解压长 | ct | flags | 时间戳 | MD5）
    ///
    /// zlib 流 = 2 字节头(78 9C) + deflate + 4 字节 Adler32。
    /// 合并采用键名覆盖。
    /// </summary>
    internal static class PakMerger
    {
        /// <summary>
        /// Receives an overall percentage: 0 to 60 while folder files are compressed, 60 to 95
        /// while entries are written, then 100 after the swap.
        /// </summary>
        public delegate void ProgressCallback(int percent);

        private const int HeaderSize = 45;      // 固定头长度
        private const int EntryTail = 40;       // 文件表每条尾部

        public static void Merge(string pakPath, string folder, ProgressCallback progress)
        {
            // Code page 936 encodes entry names in both directions, so names written here decode
            // to the same strings the old index produced.
            Encoding gbk = Encoding.GetEncoding(936);
            string rootType = "NORMAL_TYPE";
            // Header values used when no old package exists; otherwise the old header's fields
            // replace them and are written back unchanged.
            int hdr25 = 104, hdr33 = 16454, hdr41 = 0;
            int productTime = 0;
            string rootName = "PRIRAVIA[CN]";

            ArrayList entries = new ArrayList();
            // Case-insensitive lookup from name to Entry, so a folder file replaces an old entry
            // whose name differs only in case.
            Hashtable byName = new Hashtable(StringComparer.OrdinalIgnoreCase);

            // Stays open past parsing because entries without new data are copied from it during
            // writing; it is closed before the swap or in finally.
            FileStream oldS = null;
            if (File.Exists(pakPath))
            {
                oldS = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] hdr = ReadFully(oldS, 0, HeaderSize);
                string magic = Encoding.ASCII.GetString(hdr, 0, 9);
                if (magic != "GAME_PACK") throw new InvalidDataException("client.pak 格式不正确");
                int rLen = BitConverter.ToInt32(hdr, 10);
                // The root type must fit in the 11 bytes between offsets 14 and 25; any other
                // length is treated as 0 and the default type is kept.
                if (rLen < 0 || rLen > 11 || 14 + rLen > 25) rLen = 0;
                if (rLen > 0) rootType = gbk.GetString(hdr, 14, rLen);
                hdr25 = BitConverter.ToInt32(hdr, 25);
                int idxOff = BitConverter.ToInt32(hdr, 29);
                hdr33 = BitConverter.ToInt32(hdr, 33);
                int fileCount = BitConverter.ToInt32(hdr, 37);
                hdr41 = BitConverter.ToInt32(hdr, 41);

                // The index runs from its offset to the end of the file and is read into memory
                // whole.
                byte[] idx = ReadFully(oldS, idxOff, (int)(oldS.Length - idxOff));
                int p = 0;
                int rootBytesLen = BitConverter.ToInt32(idx, 0);
                // The product block is a length, the name bytes, two zero ints and a timestamp,
                // which is 4 + length + 12 bytes; a 12-byte name puts the first entry at 28. If
                // the length is implausible, entry parsing starts at 0.
                if (rootBytesLen >= 0 && rootBytesLen <= 260 && 4 + rootBytesLen + 12 <= idx.Length)
                {
                    rootName = rootBytesLen > 0 ? gbk.GetString(idx, 4, rootBytesLen) : "";
                    productTime = BitConverter.ToInt32(idx, 4 + rootBytesLen + 8);
                    p = 4 + rootBytesLen + 12;
                }
                for (int i = 0; i < fileCount; i++)
                {
                    // Each record needs at least a 4-byte name length and the 40-byte tail; a
                    // malformed index stops the merge with an exception rather than dropping
                    // entries.
                    if (p + 4 + EntryTail > idx.Length) throw new InvalidDataException("client.pak 索引越界");
                    int nl = BitConverter.ToInt32(idx, p);
                    // Names must be 1 to 1024 bytes and must fit, together with their tail, inside
                    // the index.
                    if (nl <= 0 || nl > 1024 || p + 4 + nl + EntryTail > idx.Length)
                        throw new InvalidDataException("client.pak 条目名异常");
                    byte[] nameBytes = new byte[nl];
                    Buffer.BlockCopy(idx, p + 4, nameBytes, 0, nl);
                    int rec = p + 4 + nl;
                    Entry row = new Entry();
                    row.NameBytes = nameBytes;
                    row.Name = gbk.GetString(nameBytes);
                    // Tail layout: offset, packed size, unpacked size, ct, flags and timestamp at
                    // 0 to 20 in 4-byte steps, then the 16-byte MD5 at 24.
                    row.OldOffset = BitConverter.ToInt32(idx, rec);
                    row.PackedSize = BitConverter.ToInt32(idx, rec + 4);
                    row.UnpackedSize = BitConverter.ToInt32(idx, rec + 8);
                    row.Ct = BitConverter.ToInt32(idx, rec + 12);
                    row.Flags = BitConverter.ToInt32(idx, rec + 16);
                    row.Timestamp = BitConverter.ToInt32(idx, rec + 20);
                    row.Md5 = new byte[16];
                    Buffer.BlockCopy(idx, rec + 24, row.Md5, 0, 16);
                    // A name repeated in the old index keeps only its last row here but both rows
                    // in entries, so the duplicate check after sorting rejects the package.
                    byName[row.Name] = row;
                    entries.Add(row);
                    p = rec + EntryTail;
                }
            }

            string absFolder = Path.GetFullPath(folder);
            string[] files = Directory.GetFiles(absFolder, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase); // 键名忽略大小写排序
            // Current Unix time in seconds: ticks minus the tick count of the Unix epoch, divided
            // by 10,000,000 ticks per second.
            int nowUnix = (int)((DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L);
            string absPak = Path.GetFullPath(pakPath);
            for (int i = 0; i < files.Length; i++)
            {
                // Skips the package itself when it lies inside the folder, so it is never packed
                // into itself.
                if (string.Equals(Path.GetFullPath(files[i]), absPak, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The entry name is the path relative to the folder with backslash separators; a
                // file at data/a.txt under the folder becomes data\a.txt.
                string rel = files[i].Substring(absFolder.Length).TrimStart('\\', '/').Replace('/', '\\');
                byte[] data = File.ReadAllBytes(files[i]);
                Entry row = new Entry();
                row.Name = rel;
                row.NameBytes = gbk.GetBytes(rel);
                row.NewPacked = ZlibCompress(data);
                row.PackedSize = row.NewPacked.Length;
                row.UnpackedSize = data.Length;
                row.Ct = 3;
                row.Flags = 0;
                row.Timestamp = nowUnix;
                // MD5 of the uncompressed bytes, which Verify recomputes after decompressing the
                // written data.
                row.Md5 = new MD5CryptoServiceProvider().ComputeHash(data);

                // 覆盖（键名与大小写均保留最后出现者的写法，先移除旧项）
                string key = gbk.GetString(row.NameBytes);
                // The key is the name round-tripped through code page 936, so a new name is
                // compared in the same form as old names that were decoded from bytes.
                Entry prev = (Entry)byName[key];
                if (prev != null)
                {
                    // ArrayList.Remove compares Entry objects by reference, so exactly the
                    // replaced row leaves the list; the new row then brings its own casing of the
                    // name.
                    entries.Remove(prev);
                    byName.Remove(key);
                }
                entries.Add(row);
                byName[key] = row;
                // Scales file progress into the range 0 to 60: file 5 of 10 reports 30.
                if (progress != null && files.Length > 0)
                    progress((i + 1) * 60 / files.Length);
            }
            // After sorting, same-named entries sit next to each other, so one pass over
            // neighbours finds every duplicate.
            entries.Sort(new EntryCmp());
            for (int i = 1; i < entries.Count; i++)
                if (string.Equals(((Entry)entries[i]).Name, ((Entry)entries[i - 1]).Name, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("game_client.pak 存在重名条目：" + ((Entry)entries[i]).Name);

            // Written beside the package so the final replace stays on one volume.
            string tmpPak = pakPath + ".tmp";
            byte[] rootBytes = gbk.GetBytes(rootType);
            // The header reserves exactly 11 bytes for the root type; any other encoded length
            // would shift the fixed 45-byte layout, so the default is used instead.
            if (rootBytes.Length != 11) rootBytes = gbk.GetBytes("NORMAL_TYPE");
            byte[] productBytes = rootName.Length == 0 ? new byte[0] : gbk.GetBytes(rootName);
            // The product timestamp is always written as this build's time.
            productTime = nowUnix;

            // New data offsets in sorted order; the index stores these, not the old offsets.
            int[] offsets = new int[entries.Count];
            int indexOffset = HeaderSize;
            try
            {
                // FileMode.Create truncates a temporary file left by an earlier run.
                using (FileStream outS = new FileStream(tmpPak, FileMode.Create, FileAccess.Write, FileShare.None))
                using (BinaryWriter w = new BinaryWriter(outS))
                {
                    // 头部；索引偏移先写 0，最后回填
                    w.Write(Encoding.ASCII.GetBytes("GAME_PACK"));
                    w.Write((byte)0);
                    // BinaryWriter writes ints little-endian; the fields add up to 9 + 1 + 4 + 11
                    // + 5 × 4 = 45 bytes.
                    w.Write(rootBytes.Length);
                    w.Write(rootBytes);
                    w.Write(hdr25);                 // +25 = 104
                    w.Write(0);                     // +29 = 索引偏移（稍后回填）
                    w.Write(hdr33);                 // +33 = 16454
                    w.Write(entries.Count);         // +37 = 文件数
                    w.Write(hdr41);                 // +41 = 0

                    // 数据区：紧密相接，无任何间隔
                    int pos = HeaderSize;
                    // Buffer for copying old entries in pieces of up to 64 KiB.
                    byte[] copyBuf = new byte[65536];
                    for (int i = 0; i < entries.Count; i++)
                    {
                        Entry row = (Entry)entries[i];
                        // pos tracks the data offset arithmetically; it starts at 45 because the
                        // header is exactly that long.
                        offsets[i] = pos;
                        if (row.NewPacked != null)
                        {
                            outS.Write(row.NewPacked, 0, row.NewPacked.Length);
                        }
                        else
                        {
                            // Old entries keep their compressed bytes unchanged: PackedSize bytes
                            // are copied from their old offset.
                            oldS.Position = row.OldOffset;
                            int copy = row.PackedSize;
                            while (copy > 0)
                            {
                                int n = oldS.Read(copyBuf, 0, Math.Min(copy, copyBuf.Length));
                                // A short read means the old package ends before an entry's data
                                // does.
                                if (n <= 0) throw new EndOfStreamException("client.pak 数据被截断");
                                outS.Write(copyBuf, 0, n);
                                copy -= n;
                            }
                        }
                        // For new entries PackedSize equals NewPacked.Length, so pos stays equal
                        // to the stream position.
                        pos += row.PackedSize;
                        // Maps write progress into 60 to 95: entry 4 of 10 reports 60 + 140 / 10 =
                        // 74.
                        if (progress != null && entries.Count > 0)
                            progress(60 + (i + 1) * 35 / entries.Count);
                    }
                    // The index follows the last data byte with no gap.
                    indexOffset = pos;

                    // Product block in the same shape the parser reads: length, name, two zero
                    // ints, timestamp.
                    w.Write(productBytes.Length);
                    w.Write(productBytes);
                    w.Write(0);
                    w.Write(0);
                    w.Write(productTime);
                    for (int i = 0; i < entries.Count; i++)
                    {
                        Entry row = (Entry)entries[i];
                        w.Write(row.NameBytes.Length);
                        w.Write(row.NameBytes);
                        // Offsets point into the new data region.
                        w.Write(offsets[i]);
                        w.Write(row.PackedSize);
                        w.Write(row.UnpackedSize);
                        w.Write(row.Ct);
                        w.Write(row.Flags);
                        w.Write(row.Timestamp);
                        // Six ints (24 bytes) plus the 16-byte MD5 make up the 40-byte tail.
                        w.Write(row.Md5);
                    }
                    // Flushing before the seek puts all buffered bytes in place; the index offset
                    // then overwrites the zero placeholder at 29.
                    w.Flush();
                    outS.Position = 29;
                    w.Write(indexOffset);
                    w.Flush();
                }
                // Closes the old package before Verify, so that File.Replace below can replace it.
                if (oldS != null)
                {
                    // Set to null so that finally does not close it a second time.
                    oldS.Close();
                    oldS = null;
                }
                // Any failure here throws before the swap, which leaves the original package
                // untouched and lets finally delete the temporary file.
                Verify(tmpPak, entries, offsets, indexOffset, productBytes.Length);
                // On .NET Framework File.Move does not overwrite an existing file. File.Replace
                // swaps in the new package in one step, so a failed swap leaves the original.
                if (File.Exists(pakPath)) File.Replace(tmpPak, pakPath, null);
                else File.Move(tmpPak, pakPath);
                if (progress != null) progress(100);
            }
            finally
            {
                if (oldS != null) oldS.Close();
                // After a successful replace or move the temporary file is gone; otherwise it is
                // deleted here, and a failed delete is ignored so it cannot hide the original
                // exception.
                if (File.Exists(tmpPak)) { try { File.Delete(tmpPak); } catch { } }
            }
        }

        /// <summary>合并后自检：头部/偏移/数量/索引长度回读校验，新压缩的条目再校验 MD5。</summary>
        private static void Verify(string path, ArrayList entries, int[] offsets, int indexOffset, int rootBytesLen)
        {
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long fileLen = s.Length;
                byte[] hdr = ReadFully(s, 0, HeaderSize);
                if (Encoding.ASCII.GetString(hdr, 0, 9) != "GAME_PACK") throw new InvalidDataException("自检失败：包标识不正确");
                if (BitConverter.ToInt32(hdr, 29) != indexOffset) throw new InvalidDataException("自检失败：索引偏移未正确回填");
                if (BitConverter.ToInt32(hdr, 37) != entries.Count) throw new InvalidDataException("自检失败：文件数量不一致");

                // Expected index length: the product block of 4 + name length + 12, plus 4 + name
                // bytes + 40 for each entry. With a 12-byte product name and one 10-byte entry
                // name that is 28 + 54 = 82.
                long expectedIdxLen = 4 + rootBytesLen + 12;
                int pos = HeaderSize;
                for (int i = 0; i < entries.Count; i++)
                {
                    Entry row = (Entry)entries[i];
                    // Offsets must be contiguous from 45, each starting where the previous entry's
                    // data ended.
                    if (offsets[i] != pos) throw new InvalidDataException("自检失败：数据区偏移不连续 " + row.Name);
                    pos += row.PackedSize;
                    expectedIdxLen += 4 + row.NameBytes.Length + EntryTail;
                }
                if (indexOffset != pos) throw new InvalidDataException("自检失败：索引偏移与数据区长度不符");
                // The index must fill the file exactly to its end.
                if (fileLen - indexOffset != expectedIdxLen) throw new InvalidDataException("自检失败：索引长度不符");

                for (int i = 0; i < entries.Count; i++)
                {
                    Entry row = (Entry)entries[i];
                    if (row.NewPacked == null) continue; // 原样复制的旧项不校验
                    // New entries are read back from the file, and the MD5 of their decompressed
                    // bytes is compared with the value stored in the entry.
                    byte[] raw = ReadFully(s, offsets[i], row.PackedSize);
                    byte[] un = Unzlib(raw, row.UnpackedSize);
                    byte[] md = new MD5CryptoServiceProvider().ComputeHash(un);
                    for (int k = 0; k < 16; k++)
                        if (md[k] != row.Md5[k]) throw new InvalidDataException("自检失败：MD5 不一致 " + row.Name);
                }
            }
        }

        /// <summary>
        /// Data that begins with 0x78 and is at least 6 bytes long is treated as zlib: the 2-byte
        /// header and the 4-byte Adler-32 trailer are stripped and the raw deflate body is
        /// inflated. Anything else is returned as it is. The trailer is not checked here; the MD5
        /// comparison covers the content.
        /// </summary>
        private static byte[] Unzlib(byte[] packed, int unpackedSize)
        {
            if (packed.Length >= 6 && packed[0] == 0x78)
            {
                byte[] raw = new byte[packed.Length - 6];
                Buffer.BlockCopy(packed, 2, raw, 0, raw.Length);
                using (MemoryStream ms = new MemoryStream(raw))
                using (DeflateStream df = new DeflateStream(ms, CompressionMode.Decompress))
                using (MemoryStream outS = new MemoryStream(unpackedSize > 0 ? unpackedSize : 0))
                {
                    byte[] b = new byte[65536];
                    int n;
                    while ((n = df.Read(b, 0, b.Length)) > 0) outS.Write(b, 0, n);
                    return outS.ToArray();
                }
            }
            return packed;
        }

        /// <summary>
        /// Seeks to offset and loops because Read may return fewer bytes than asked for; ending
        /// early throws EndOfStreamException.
        /// </summary>
        private static byte[] ReadFully(Stream s, int offset, int count)
        {
            byte[] buf = new byte[count];
            s.Position = offset;
            int pos = 0;
            while (pos < count)
            {
                int n = s.Read(buf, pos, count - pos);
                if (n <= 0) throw new EndOfStreamException();
                pos += n;
            }
            return buf;
        }

        // ---------------------------------------------------------------- 压缩
        private static byte[] ZlibCompress(byte[] data)
        {
            byte[] raw;
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the DeflateStream flushes the final block into
                // ms without closing it before ToArray.
                using (DeflateStream df = new DeflateStream(ms, CompressionMode.Compress, true))
                {
                    df.Write(data, 0, data.Length);
                }
                raw = ms.ToArray();
            }
            byte[] outs = new byte[raw.Length + 6];
            // 78 9C is the zlib header for deflate at default compression; the output is 6 bytes
            // longer than the raw deflate data.
            outs[0] = 0x78;
            outs[1] = 0x9C;
            Buffer.BlockCopy(raw, 0, outs, 2, raw.Length);
            uint adler = Adler32(data);
            // Adler-32 of the uncompressed bytes, stored big-endian as zlib requires.
            outs[outs.Length - 4] = (byte)(adler >> 24);
            outs[outs.Length - 3] = (byte)(adler >> 16);
            outs[outs.Length - 2] = (byte)(adler >> 8);
            outs[outs.Length - 1] = (byte)adler;
            return outs;
        }

        private static uint Adler32(byte[] data)
        {
            // a starts at 1 and b at 0, both kept modulo 65521, the largest prime below 65536. a
            // is below 65521 before each add, so one subtraction suffices, and b is reduced every
            // step so it never overflows. For the single byte 0x61, a = 98 and b = 98, which gives
            // 0x00620062.
            uint a = 1, b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                a += data[i];
                if (a >= 65521) a -= 65521;
                b += a;
                b %= 65521;
            }
            return (b << 16) | a;
        }

        // ---------------------------------------------------------------- 内部结构
        private sealed class Entry
        {
            /// <summary>
            /// Name is the decoded string used for lookup and sorting; NameBytes are the exact
            /// bytes written to the index.
            /// </summary>
            public string Name;
            public byte[] NameBytes;
            public int OldOffset = -1;          // 旧包中的数据偏移
            public int PackedSize;
            public int UnpackedSize;
            public int Ct = 3;
            public int Flags;
            public int Timestamp;
            public byte[] Md5;
            public byte[] NewPacked;            // 非空表示重新压缩
        }

        /// <summary>
        /// Orders entries by name with the same case-insensitive ordinal rule that byName and the
        /// duplicate check use.
        /// </summary>
        private sealed class EntryCmp : IComparer
        {
            public int Compare(object a, object b)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(((Entry)a).Name, ((Entry)b).Name);
            }
        }
    }
}
