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

        [Fact]
        public void CloneIsAnIndependentCopy()
        {
            // The editor's export trims and speeds up clones, never the frames on show.
            var item = new GItem { FileName = "a.png", Delay = 1000, StartTime = 1001, EndTime = 2000, Angle = 90, FlipX = true };
            var copy = (GItem)item.Clone();
            copy.Delay = 250;
            copy.StartTime = 1500;
            Assert.Equal(("a.png", 90f, true, 2000), (copy.FileName, copy.Angle, copy.FlipX, copy.EndTime));
            Assert.Equal((1000d, 1001), (item.Delay, item.StartTime));
        }
    }
}
