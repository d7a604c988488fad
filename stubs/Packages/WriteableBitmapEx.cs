// Stand-in for the WriteableBitmapEx package: only BitmapFactory.New, the one member the editor uses.
namespace System.Windows.Media.Imaging
{
    public static class BitmapFactory
    {
        /// <summary>A blank Pbgra32 WriteableBitmap of the given size at 96 dpi.</summary>
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
        {
            return new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
        }
    }
}
