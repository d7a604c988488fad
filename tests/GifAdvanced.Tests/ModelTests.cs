/*
 * Checks ZoomAuto: a 300×600 frame in a 400×300 canvas scales by 0.5 to 150×300, centred at X =
 * (400 - 150) / 2 = 125.
 */
using GifClient.Model;
using Xunit;

namespace GifAdvanced.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ZoomAutoFitsAFrameIntoTheCanvasCentred()
        {
            var item = new GItem { OW = 300, OH = 600 };
            item.ZoomAuto(400, 300);
            Assert.Equal((150, 300, 125, 0), (item.W, item.H, item.X, item.Y));
        }
    }
}
