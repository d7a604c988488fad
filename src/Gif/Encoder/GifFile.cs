using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace GifClient.Gif.Encoder
{
    /// <summary>
    /// Writes an animated GIF to a stream frame by frame (issue 4).
    /// </summary>
    public class GifFile : IDisposable
    {
        public GifFile(Stream stream)
        {
            throw new NotImplementedException("issue 4");
        }

        public bool UseGlobalColorTable { get; set; }

        public Color TransparentColor { get; set; }

        public int MaximumNumberColor { get; set; }

        public bool UseFullTransparency { get; set; }

        public int SamplingFactor { get; set; }

        public void AddFrame(byte[] pixels, Int32Rect rect, int delayMs, bool isLast) => throw new NotImplementedException("issue 4");

        public void Dispose()
        {
        }
    }
}
