/*
 * Checks the fitting arithmetic of Utils.Scale and how GetName picks a file name that is not
 * taken.
 */
using GifClient.Util;
using System.IO;
using Xunit;

namespace GifAdvanced.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ScaleFitsAWidePictureAndCentresItVertically()
        {
            // A 400×200 picture in a 100×100 box scales by min(100/400, 100/200) = 0.25 to 100×50.
            // It is centred at y = (100 - 50) / 2 = 25.
            var (width, height, x, y, scale) = Utils.Scale(100, 100, 400, 200);
            Assert.Equal((100d, 50d, 0d, 25d, 0.25), (width, height, x, y, scale));
        }

        [Fact]
        public void GetNameAvoidsTakenNames()
        {
            using var dir = new TestDir();
            var path = dir.File("a.gif");
            Assert.Equal(path, Utils.GetName(path));

            File.WriteAllText(path, "");
            File.WriteAllText(dir.File("a(1).gif"), "");
            // Both a.gif and a(1).gif exist, so the next free numbered name is a(2).gif.
            Assert.Equal(dir.File("a(2).gif"), Utils.GetName(path));
        }
    }
}
