using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing.Processors.Quantization;
using System;
using System.IO;
using System.Windows;
using Color = System.Windows.Media.Color;

namespace GifClient.Gif.Encoder
{
    /// <summary>
    /// Writes an animated GIF to a stream: AddFrame collects the frames and disposing encodes them
    /// with ImageSharp's GifEncoder, looping forever. The stream stays open.
    /// </summary>
    public class GifFile : IDisposable
    {
        private readonly Stream stream;
        private Image<Rgba32> image;

        public GifFile(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// One palette for the whole file (the first frame's) instead of one per frame.
        /// </summary>
        public bool UseGlobalColorTable { get; set; }

        /// <summary>
        /// Pixels of exactly this colour, alpha included, are written transparent.
        /// </summary>
        public Color TransparentColor { get; set; }

        /// <summary>
        /// Palette size, at most 256.
        /// </summary>
        public int MaximumNumberColor { get; set; } = 256;

        /// <summary>
        /// Every pixel with alpha 0 is written transparent.
        /// </summary>
        public bool UseFullTransparency { get; set; }

        /// <summary>
        /// Kept for the callers: the Wu quantizer reads every pixel, so it changes nothing.
        /// </summary>
        public int SamplingFactor { get; set; }

        /// <summary>
        /// pixels are the rows of a rect.Width x rect.Height frame, 4 bytes (B, G, R, A) or 3 bytes
        /// (B, G, R) a pixel, as GDI+ LockBits gives them; delayMs is rounded to hundredths of a
        /// second. Every frame covers the whole image from its top-left corner. A pixel that is not
        /// transparent becomes opaque: GIF has no partial alpha.
        /// </summary>
        public void AddFrame(byte[] pixels, Int32Rect rect, int delayMs, bool isLast)
        {
            int count = rect.Width * rect.Height;
            int bpp = pixels.Length / count;
            var rgba = new Rgba32[count];
            for (int i = 0, p = 0; i < count; i++, p += bpp)
            {
                byte b = pixels[p], g = pixels[p + 1], r = pixels[p + 2];
                byte a = bpp == 4 ? pixels[p + 3] : (byte)255;
                bool clear = (UseFullTransparency && a == 0)
                    || (a == TransparentColor.A && r == TransparentColor.R && g == TransparentColor.G && b == TransparentColor.B);
                // The encoder takes the palette entry equal to transparent black as the GIF's
                // transparent index.
                rgba[i] = clear ? default : new Rgba32(r, g, b, 255);
            }

            ImageFrame<Rgba32> frame;
            if (image == null)
            {
                image = Image.LoadPixelData(rgba, rect.Width, rect.Height);
                frame = image.Frames.RootFrame;
            }
            else
            {
                frame = image.Frames.AddFrame(rgba);
            }
            var meta = frame.Metadata.GetGifMetadata();
            meta.FrameDelay = (int)Math.Round(delayMs / 10.0);
            // The frame is cleared before the next one, so its transparent pixels do not show
            // the previous frame through them.
            meta.DisposalMethod = GifDisposalMethod.RestoreToBackground;
        }

        public void Dispose()
        {
            if (image == null)
            {
                return;
            }
            image.Metadata.GetGifMetadata().RepeatCount = 0;
            image.SaveAsGif(stream, new GifEncoder
            {
                ColorTableMode = UseGlobalColorTable ? GifColorTableMode.Global : GifColorTableMode.Local,
                Quantizer = new WuQuantizer(new QuantizerOptions { MaxColors = MaximumNumberColor })
            });
            image.Dispose();
            image = null;
        }
    }
}
