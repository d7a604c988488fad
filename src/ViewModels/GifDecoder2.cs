using System.Windows;
using GifClient.Model;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace GifClient.ViewModels
{
    /// <summary>
    /// Decodes the whole GIF with ImageSharp up front and saves single frames on request; the image
    /// is released by Dispose, or else by the finalizer.
    /// </summary>
    public class GifDecoder2 : System.IDisposable
    {
        private readonly Image gifImage;

        public GifDecoder2(string path)
        {
            this.gifImage = Image.Load(path);
            this.FrameCount = gifImage.Frames.Count;
            this.Width = gifImage.Width;
            this.Height = gifImage.Height;
        }

        public int FrameCount { get; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int GetFrame(int index, string outfile)
        {
            using (var image = gifImage.Frames.CloneFrame(index))
            {
                image.Save(outfile);
                // GIF frame delay is stored in hundredths of a second, so 10 becomes 100 ms.
                return gifImage.Frames[index].Metadata.GetGifMetadata().FrameDelay * 10;
            }
        }

        public void Dispose()
        {
            this.gifImage.Dispose();
            System.GC.SuppressFinalize(this);
        }

        ~GifDecoder2()
        {
            this.gifImage.Dispose();
        }
    }
}
