/*
 * LczFile and AesCtrCipher build and read LCZ
 * containers, which are an 80-byte header followed by Brotli data encrypted with AES in counter
 * mode, and the same keystream helper also re-encrypts whole files through a temporary copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BrotliStream = BrotliSharpLib.BrotliStream;

namespace Api
{
    internal static class LczFile
    {
        /// <summary>
        /// The decoded header fields; TagHex is the 32-byte field at offset 48, written as
        /// lowercase hex.
        /// </summary>
        public sealed class LczHeader
        { public int Version; public long OriginalLength; public byte[] Iv; public byte[] Tag; public string TagHex; }
        public const string LczExtension = ".lcz";
        public const long ChunkSize = 262144L;
        public const double CompressionThreshold = 0.8;
        /// <summary>
        /// The header is fixed at 80 bytes, and writing uses Brotli quality 9 with a 24-bit window.
        /// </summary>
        const int HeaderSize = 80; const int BrotliQuality = 9; const int BrotliWindow = 24;
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("LCZ0");
        static readonly byte[] TagContext = Encoding.ASCII.GetBytes("LCZA");
        /// <summary>
        /// Layout: magic at 0, Int32 version at 4, Int64 original length at 8, IV at 16, tag at 32,
        /// and a 32-byte value at 48.
        /// </summary>
        public static LczHeader ReadHeader(Stream input)
        {
            var buf = new byte[HeaderSize];
            int n = 0, read;
            while (n < HeaderSize && (read = input.Read(buf, n, HeaderSize - n)) > 0) n += read;
            // Returns null rather than throwing for short input, wrong magic or a negative length.
            if (n < HeaderSize || buf[0] != Magic[0] || buf[1] != Magic[1] || buf[2] != Magic[2] || buf[3] != Magic[3]) return null;
            var h = new LczHeader
            {
                Version = BitConverter.ToInt32(buf, 4),
                OriginalLength = BitConverter.ToInt64(buf, 8),
                Iv = new byte[16],
                Tag = new byte[16]
            };
            Buffer.BlockCopy(buf, 16, h.Iv, 0, 16); Buffer.BlockCopy(buf, 32, h.Tag, 0, 16);
            h.TagHex = Convert.ToHexString(buf, 48, 32).ToLowerInvariant();
            if (h.OriginalLength < 0) return null;
            return h;
        }
        /// <summary>
        /// Reads the whole source into memory and compresses it, then encrypts the compressed bytes
        /// with a counter keystream whose base is the tag.
        /// </summary>
        public static void WriteContainer(string source, string target, byte[] key, int version, byte[] iv, string tagHex)
        {
            var raw = File.ReadAllBytes(source);
            var packed = CompressBrotli(raw);
            var ctx = new byte[TagContext.Length + iv.Length];
            Buffer.BlockCopy(TagContext, 0, ctx, 0, TagContext.Length);
            Buffer.BlockCopy(iv, 0, ctx, TagContext.Length, iv.Length);
            var tag = new byte[16];
            // The tag is the first 16 bytes of HMAC-SHA256 under the key over the ASCII TagContext
            // followed by the IV, so it depends on both.
            Buffer.BlockCopy(HMACSHA256.HashData(key, ctx), 0, tag, 0, 16);
            AesCtrCipher.Transform(key, tag, 0, packed, 0, packed.Length);
            var header = new byte[HeaderSize];
            Buffer.BlockCopy(Magic, 0, header, 0, 4);
            BitConverter.TryWriteBytes(header.AsSpan(4), version);
            BitConverter.TryWriteBytes(header.AsSpan(8), (long)raw.Length);
            Buffer.BlockCopy(iv, 0, header, 16, 16); Buffer.BlockCopy(tag, 0, header, 32, 16);
            // tagHex must be valid hex that decodes to at least 32 bytes; anything shorter makes
            // the copy throw.
            Buffer.BlockCopy(Convert.FromHexString(tagHex), 0, header, 48, 32);
            using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            { fs.Write(header, 0, HeaderSize); fs.Write(packed, 0, packed.Length); }
        }
        static byte[] CompressBrotli(byte[] data)
        {
            return BrotliSharpLib.Brotli.CompressBuffer(data, 0, data.Length, BrotliQuality, BrotliWindow);
        }
        /// <summary>
        /// Expects input positioned just past the header. Data is first decrypted with the
        /// tag-based keystream and Brotli-decoded. Each plaintext chunk is then XORed with a second
        /// keystream based on the header IV, at its running offset.
        /// </summary>
        public static void Decompress(Stream input, LczHeader header, byte[] key, Stream output)
        {
            // The buffer holds plaintext, so it is cleared in the finally block even when decoding
            // fails.
            var buffer = new byte[1024 * 1024];
            try
            {
                using (var brotli = new BrotliStream(new DecryptingStream(input, key, header.Tag), CompressionMode.Decompress))
                {
                    long total = 0;
                    int read;
                    while ((read = brotli.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The size check runs before writing, so output never receives more than
                        // OriginalLength bytes. For example, with 10 bytes left, a 20-byte read
                        // throws.
                        if (read > header.OriginalLength - total) throw new InvalidDataException("vượt kích thước khai báo");
                        AesCtrCipher.Transform(key, header.Iv, total, buffer, 0, read);
                        output.Write(buffer, 0, read); total += read;
                    }
                    if (total != header.OriginalLength) throw new InvalidDataException("thiếu dữ liệu");
                }
            }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }
        /// <summary>
        /// A forward-only stream that XORs each read with the keystream at its own running
        /// position. The position starts at 0 for the first byte it reads.
        /// </summary>
        sealed class DecryptingStream : Stream
        {
            readonly Stream inner;
            readonly byte[] key;
            readonly byte[] iv;
            long position;
            public DecryptingStream(Stream inner, byte[] key, byte[] iv)
            {
                this.inner = inner;
                this.key = key;
                this.iv = iv;
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = inner.Read(buffer, offset, count);
                if (read > 0)
                {
                    AesCtrCipher.Transform(key, iv, position, buffer, offset, read);
                    position += read;
                }
                return read;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
    internal static class AesCtrCipher
    {
        public const int BlockSize = 16;
        /// <summary>
        /// Applies the AES-256 counter-mode keystream to data[start..start+count) as if those bytes
        /// began at the given stream offset; because it is a plain XOR, encrypting and decrypting
        /// are the same call. Example: offset 20 gives block 1 and in-block index 4, so the first
        /// 12 bytes use keystream bytes 4..15 of block 1, and block 2 then starts at index 0.
        /// </summary>
        public static void Transform(byte[] key, byte[] iv, long offset, byte[] data, int start, int count)
        {
            if (key == null || key.Length != 32) throw new ArgumentException("khóa LCZ phải 32 byte");
            if (iv == null || iv.Length != 16) throw new ArgumentException("base-iv LCZ phải 16 byte");
            using (var aes = Aes.Create())
            {
                // ECB mode without padding, applied to single 16-byte blocks, turns AES into the
                // block function that encrypts each counter.
                aes.Key = key; aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None;
                using (var enc = aes.CreateEncryptor())
                {
                    long block = offset / BlockSize;
                    int doan = (int)(offset % BlockSize);
                    var counter = new byte[BlockSize]; var ks = new byte[BlockSize];
                    int i = start, end = start + count;
                    while (i < end)
                    {
                        BuildCounter(counter, iv, block);
                        enc.TransformBlock(counter, 0, BlockSize, ks, 0);
                        for (; doan < BlockSize && i < end; doan++, i++)
                        {
                            data[i] ^= ks[doan];
                        }
                        doan = 0; block++;
                    }
                }
            }
        }
        // Bộ đếm = iv + số khối (cộng big-endian có nhớ).
        static void BuildCounter(byte[] counter, byte[] iv, long block)
        {
            // Example: an IV ending in 0xFF plus block 1 gives 0x00 in the last byte and carries 1
            // into the byte before it. The loop stops once no value or carry remains, and a carry
            // past byte 0 is dropped.
            Buffer.BlockCopy(iv, 0, counter, 0, 16);
            ulong rest = (ulong)block;
            for (int i = 15; i >= 0 && rest > 0; i--)
            {
                int sum = counter[i] + (int)(rest & 0xFF);
                counter[i] = (byte)sum; rest = (rest >> 8) + (uint)(sum >> 8);
            }
        }
        public static void EncryptFile(string path, byte[] key, byte[] iv)
        {
            // Writes the transformed copy to path plus .tmp and replaces the original only after
            // both streams close. Running it twice with the same key and IV restores the original
            // file.
            string temp = path + ".tmp";
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1024 * 1024];
                long offset = 0;
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Transform(key, iv, offset, buffer, 0, read);
                    dst.Write(buffer, 0, read);
                    offset += read;
                }
            }
            File.Move(temp, path, true);
        }
    }
}
