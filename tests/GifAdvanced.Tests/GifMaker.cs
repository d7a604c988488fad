using System.Collections.Generic;
using System.IO;

namespace GifAdvanced.Tests
{
    /// <summary>
    /// Writes a small animated GIF by hand: each frame is one colour index of a four-colour
    /// palette, with its delay in hundredths of a second.
    /// </summary>
    public static class GifMaker
    {
        public static readonly byte[] Palette = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 };

        public static void Write(string path, int width, int height, params (byte color, ushort delay)[] frames)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write("GIF89a".ToCharArray());
            w.Write((ushort)width);
            w.Write((ushort)height);
            w.Write(new byte[] { 0xF1, 0, 0 });
            w.Write(Palette);
            foreach (var (color, delay) in frames)
            {
                w.Write(new byte[] { 0x21, 0xF9, 4, 0 });
                w.Write(delay);
                w.Write(new byte[] { 0, 0, 0x2C });
                w.Write(new byte[4]);
                w.Write((ushort)width);
                w.Write((ushort)height);
                w.Write((byte)0);
                w.Write((byte)2);
                // 3-bit codes: a clear code before every pixel keeps the code size fixed.
                var bits = new List<bool>();
                void Code(int c) { for (int i = 0; i < 3; i++) bits.Add((c >> i & 1) == 1); }
                for (int i = 0; i < width * height; i++) { Code(4); Code(color); }
                Code(5);
                var data = new byte[(bits.Count + 7) / 8];
                for (int i = 0; i < bits.Count; i++) if (bits[i]) data[i / 8] |= (byte)(1 << (i % 8));
                for (int i = 0; i < data.Length; i += 255)
                {
                    int n = System.Math.Min(255, data.Length - i);
                    w.Write((byte)n);
                    w.Write(data, i, n);
                }
                w.Write((byte)0);
            }
            w.Write((byte)0x3B);
        }
    }
}
