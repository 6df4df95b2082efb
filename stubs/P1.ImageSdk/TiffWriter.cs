// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: a baseline TIFF
// writer (ImageSharp 2.1 writes only 8-bit RGB TIFFs). One untiled strip, RGB with an extra fourth
// sample where the bitmap has one, 8 or 16 bits per sample, uncompressed or LZW.
namespace P1.ImageSdk
{
    internal static class TiffWriter
    {
        private const ushort kShort = 3;
        private const ushort kLong = 4;

        public static void Write(string path, BitmapImage bitmap, bool sixteenBit, bool lzw)
        {
            int bytesPerSample = sixteenBit ? 2 : 1;
            var raw = new byte[bitmap.Samples.Length * bytesPerSample];
            for (int i = 0; i < bitmap.Samples.Length; i++)
            {
                ushort value = bitmap.Samples[i];
                if (sixteenBit)
                {
                    raw[2 * i] = (byte)value;
                    raw[2 * i + 1] = (byte)(value >> 8);
                }
                else
                {
                    raw[i] = (byte)(value >> 8);
                }
            }
            var strip = lzw ? LzwEncode(raw) : raw;

            int channels = bitmap.Channels;
            var entries = new List<(ushort Tag, ushort Type, uint Count, uint Value)>();
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write((ushort)0x4949);
            writer.Write((ushort)42);
            writer.Write((uint)8);
            uint bitsOffset = 8;
            foreach (var _ in Enumerable.Range(0, channels))
            {
                writer.Write((ushort)(8 * bytesPerSample));
            }
            uint stripOffset = (uint)stream.Position;
            writer.Write(strip);
            if (stream.Position % 2 == 1)
            {
                writer.Write((byte)0);
            }
            uint ifdOffset = (uint)stream.Position;

            entries.Add((256, kLong, 1, (uint)bitmap.Width));
            entries.Add((257, kLong, 1, (uint)bitmap.Height));
            entries.Add((258, kShort, (uint)channels, bitsOffset));
            entries.Add((259, kShort, 1, lzw ? 5u : 1u));
            entries.Add((262, kShort, 1, 2));
            entries.Add((273, kLong, 1, stripOffset));
            entries.Add((277, kShort, 1, (uint)channels));
            entries.Add((278, kLong, 1, (uint)bitmap.Height));
            entries.Add((279, kLong, 1, (uint)strip.Length));
            entries.Add((284, kShort, 1, 1));
            if (channels == 4)
            {
                entries.Add((338, kShort, 1, 2));
            }

            writer.Write((ushort)entries.Count);
            foreach (var entry in entries)
            {
                writer.Write(entry.Tag);
                writer.Write(entry.Type);
                writer.Write(entry.Count);
                if (entry.Type == kShort && entry.Count == 1)
                {
                    writer.Write((ushort)entry.Value);
                    writer.Write((ushort)0);
                }
                else
                {
                    writer.Write(entry.Value);
                }
            }
            writer.Write((uint)0);
            writer.Flush();

            var bytes = stream.ToArray();
            BitConverter.GetBytes(ifdOffset).CopyTo(bytes, 4);
            File.WriteAllBytes(path, bytes);
        }

        private static byte[] LzwEncode(byte[] data)
        {
            const int clearCode = 256;
            const int endCode = 257;
            var output = new List<byte>();
            int bitBuffer = 0;
            int bitCount = 0;
            int codeLength = 9;
            void Emit(int code)
            {
                bitBuffer = (bitBuffer << codeLength) | code;
                bitCount += codeLength;
                while (bitCount >= 8)
                {
                    output.Add((byte)(bitBuffer >> (bitCount - 8)));
                    bitCount -= 8;
                }
                bitBuffer &= (1 << bitCount) - 1;
            }

            var table = new Dictionary<int, int>();
            int nextCode = 258;
            // The reader adds each entry one code later, so the code length grows one entry
            // early (TIFF's LZW), and the table restarts before it would hold 4094 entries.
            bool Grow()
            {
                if (++nextCode == 4094)
                {
                    Emit(clearCode);
                    nextCode = 258;
                    codeLength = 9;
                    return true;
                }
                if (nextCode == (1 << codeLength))
                {
                    codeLength++;
                }
                return false;
            }
            Emit(clearCode);
            if (data.Length > 0)
            {
                int prefix = data[0];
                for (int i = 1; i < data.Length; i++)
                {
                    int key = (prefix << 8) | data[i];
                    if (table.TryGetValue(key, out int code))
                    {
                        prefix = code;
                        continue;
                    }
                    Emit(prefix);
                    table[key] = nextCode;
                    prefix = data[i];
                    if (Grow())
                    {
                        table.Clear();
                    }
                }
                Emit(prefix);
                Grow();
            }
            Emit(endCode);
            if (bitCount > 0)
            {
                output.Add((byte)(bitBuffer << (8 - bitCount)));
            }
            return output.ToArray();
        }
    }
}
