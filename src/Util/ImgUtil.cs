using GifClient.Gif.Encoder;
using GifClient.Model;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Colors = System.Windows.Media.Colors;

namespace GifClient.Util
{
    /// <summary>
    /// Renders a GMOption's frames and layers into a GIF.
    /// </summary>
    public class ImgUtil
    {
        /// <summary>
        /// One option.Width x option.Height frame per item, in order: option.BgColor, the item's
        /// picture fitted and centred (rotated by Angle, mirrored by FlipX / FlipY), the layers in
        /// ZIndex order at their place times option.Zoom and, for Round, the outside of a rounded
        /// rectangle of radius half the shorter side cleared to transparent. A frame lasts its
        /// item's Delay in seconds. quality 60, 80, 100 gives 64, 128, 256 colours. The GIF is
        /// written under tempDir and then moved to destGif.
        /// </summary>
        public void Generate(GMOption option, string destGif, int quality, string tempDir)
        {
            int w = option.Width;
            int h = option.Height;
            var layers = option.Layers.OrderBy(o => o.ZIndex).ToList();
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            byte[] pixels = new byte[w * h * 4];
            string temp = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".gif");

            using (var file = File.Create(temp))
            using (var gif = new GifFile(file)
            {
                UseGlobalColorTable = false,
                TransparentColor = Colors.Transparent,
                MaximumNumberColor = quality >= 100 ? 256 : quality >= 80 ? 128 : 64,
                UseFullTransparency = true,
                SamplingFactor = 1
            })
            {
                foreach (var item in option.Items)
                {
                    using var bitmap = new SKBitmap(w, h);
                    using (var canvas = new SKCanvas(bitmap))
                    {
                        var bg = option.BgColor;
                        canvas.Clear(new SKColor(bg.R, bg.G, bg.B, bg.A));
                        DrawPicture(canvas, item, w, h);
                        foreach (var layer in layers)
                        {
                            DrawLayer(canvas, layer, option.Zoom);
                        }
                        if (option.Round)
                        {
                            float r = Math.Min(w, h) / 2f;
                            using var path = new SKPath();
                            path.AddRoundRect(new SKRect(0, 0, w, h), r, r);
                            canvas.ClipPath(path, SKClipOperation.Difference, true);
                            canvas.Clear(SKColors.Transparent);
                        }
                    }

                    // GifFile reads B, G, R, A rows, unpremultiplied as GDI+ gives them.
                    var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                    try
                    {
                        using var pixmap = bitmap.PeekPixels();
                        pixmap.ReadPixels(info, handle.AddrOfPinnedObject(), w * 4);
                    }
                    finally
                    {
                        handle.Free();
                    }
                    gif.AddFrame(pixels, new Int32Rect(0, 0, w, h), Convert.ToInt32(item.Delay * 1000), false);
                }
            }
            File.Move(temp, destGif, true);
        }

        /// <summary>
        /// The picture fitted into w x h keeping its ratio, centred, then turned and mirrored about
        /// the frame's centre.
        /// </summary>
        private static void DrawPicture(SKCanvas canvas, GItem item, int w, int h)
        {
            using var picture = SKBitmap.Decode(item.FileName);
            var fit = Utils.Scale(w, h, picture.Width, picture.Height);
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            canvas.Save();
            canvas.Translate(w / 2f, h / 2f);
            canvas.Scale(item.FlipX ? -1 : 1, item.FlipY ? -1 : 1);
            canvas.RotateDegrees(item.Angle);
            canvas.Translate(-w / 2f, -h / 2f);
            canvas.DrawBitmap(picture, SKRect.Create((float)fit.X, (float)fit.Y, (float)fit.Width, (float)fit.Height), paint);
            canvas.Restore();
        }

        /// <summary>
        /// A layer at X, Y times zoom, turned by Angle about that corner as the canvas shows it: an
        /// image layer is Logo stretched to W x H, a text layer is one line of Text whose top is at
        /// Y.
        /// </summary>
        private static void DrawLayer(SKCanvas canvas, GLayer layer, float zoom)
        {
            canvas.Save();
            canvas.Translate((float)(layer.X * zoom), (float)(layer.Y * zoom));
            canvas.RotateDegrees((float)layer.Angle);
            if (layer.IsImg)
            {
                using var logo = SKBitmap.Decode(layer.Logo);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                canvas.DrawBitmap(logo, SKRect.Create(0, 0, (float)(layer.W * zoom), (float)(layer.H * zoom)), paint);
            }
            else if (!string.IsNullOrEmpty(layer.Text))
            {
                var c = layer.Color;
                using var typeface = SKTypeface.FromFamilyName(layer.FontFamily.Source,
                    (SKFontStyleWeight)layer.FontWeight.ToOpenTypeWeight(), SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
                using var paint = new SKPaint
                {
                    Typeface = typeface,
                    TextSize = (float)(layer.FontSize * zoom),
                    Color = new SKColor(c.R, c.G, c.B, c.A),
                    IsAntialias = true
                };
                canvas.DrawText(layer.Text, 0, -paint.FontMetrics.Ascent, paint);
            }
            canvas.Restore();
        }
    }
}
