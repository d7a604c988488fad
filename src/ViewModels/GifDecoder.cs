/*
 * Opens an image file with a SkiaSharp codec and reads its size once. GetFrame decodes one frame
 * into a bitmap, writes it to a file in a format chosen by the file extension, and returns that
 * frame's duration. Dispose releases the codec.
 */
using SkiaSharp;
using System;
using System.IO;

namespace GifClient.ViewModels
{
    public class GifDecoder : IDisposable
    {
        private readonly SKCodec codec;

        public GifDecoder(string gif)
        {
            this.codec = SKCodec.Create(gif);
            this.Width = this.codec.Info.Width;
            this.Height = this.codec.Info.Height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// The index must be below FrameCount, and negative values are not checked here. The
        /// returned duration comes from the codec's frame info.
        /// </summary>
        public int GetFrame(int index,string save)
        {
            if (index >= this.codec.FrameCount)
            {
                throw new Exception("Index超出FrameCount");
            }
            var option = new SKCodecOptions(index);
            using var bitmap = new SKBitmap(this.codec.Info);
            // If decoding fails, no image is encoded, but the duration is still returned.
            if (this.codec?.GetPixels(this.codec.Info, bitmap.GetPixels(), option) == SKCodecResult.Success)
            {
                bitmap.NotifyPixelsChanged();
                // FileMode.Create overwrites any existing file at the path.
                using var stream = new FileStream(save, FileMode.Create);
                using var pixmap = new SKPixmap(bitmap.Info, bitmap.GetPixels());
                var extension = Path.GetExtension(save).ToLower();
                // The extension is lower-cased first, so ".PNG" matches. Any other extension, or
                // none, is saved as lossless WebP.
                switch (extension)
                {
                    case ".png":
                        using (var data = pixmap.Encode(SKEncodedImageFormat.Png, 100)) data.SaveTo(stream);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        using (var data = pixmap.Encode(SKEncodedImageFormat.Jpeg, 100)) data.SaveTo(stream);
                        break;
                    default:
                        using (var data = pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 100))) data.SaveTo(stream);
                        break;
                }
            }
            return this.codec.FrameInfo[index].Duration;
        }

        public void Dispose()
        {
            this.codec.Dispose();
        }

        public int FrameCount => this.codec.FrameCount;
    }
}
