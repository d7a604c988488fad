/*
 * Builds small GIFs with GifMaker and checks that GifDecoder reports the frame count and size,
 * writes each frame as a PNG and returns that frame's duration.
 */
using GifClient.ViewModels;
using SkiaSharp;
using Xunit;

namespace GifAdvanced.Tests
{
    public class GifDecoderTests
    {
        [Fact]
        public void DecodesEachFrameToPngWithItsDuration()
        {
            using var dir = new TestDir();
            var gif = dir.File("two.gif");
            // The frames use palette index 0 (red) and then index 2 (blue), with delays of 10 and
            // 25 hundredths of a second.
            GifMaker.Write(gif, 4, 3, (0, 10), (2, 25));

            using var decoder = new GifDecoder(gif);
            Assert.Equal(2, decoder.FrameCount);
            Assert.Equal((4, 3), (decoder.Width, decoder.Height));

            // GetFrame returns the delay in milliseconds, so 10 hundredths becomes 100.
            Assert.Equal(100, decoder.GetFrame(0, dir.File("0.png")));
            Assert.Equal(250, decoder.GetFrame(1, dir.File("1.png")));
            using var first = SKBitmap.Decode(dir.File("0.png"));
            using var second = SKBitmap.Decode(dir.File("1.png"));
            Assert.Equal((4, 3), (second.Width, second.Height));
            Assert.Equal(new SKColor(255, 0, 0), first.GetPixel(1, 1));
            Assert.Equal(new SKColor(0, 0, 255), second.GetPixel(3, 2));
        }

        [Fact]
        public void RefusesAFramePastTheLast()
        {
            using var dir = new TestDir();
            var gif = dir.File("one.gif");
            GifMaker.Write(gif, 2, 2, (1, 5));

            using var decoder = new GifDecoder(gif);
            // A one-frame GIF has only frame index 0, so asking for index 1 must throw.
            Assert.Throws<System.Exception>(() => decoder.GetFrame(1, dir.File("x.png")));
        }
    }
}
