// Stand-in for the XamlAnimatedGif package: AnimationBehavior.SourceUri plays a GIF file in an Image
// (frames composed onto the logical screen, looping forever) and raises AnimationBehavior.Loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached(
            "SourceUri", typeof(Uri), typeof(AnimationBehavior), new PropertyMetadata(null, OnSourceUriChanged));

        public static readonly RoutedEvent LoadedEvent = EventManager.RegisterRoutedEvent(
            "Loaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AnimationBehavior));

        public static Uri GetSourceUri(DependencyObject element) => (Uri)element.GetValue(SourceUriProperty);

        public static void SetSourceUri(DependencyObject element, Uri value) => element.SetValue(SourceUriProperty, value);

        public static void AddLoadedHandler(DependencyObject element, RoutedEventHandler handler) => ((UIElement)element).AddHandler(LoadedEvent, handler);

        public static void RemoveLoadedHandler(DependencyObject element, RoutedEventHandler handler) => ((UIElement)element).RemoveHandler(LoadedEvent, handler);

        static void OnSourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)d;
            // An Image that comes back on screen (a view shown again) reports its GIF as loaded again.
            image.Loaded -= Image_Loaded;
            image.Loaded += Image_Loaded;
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = null;
            // CropViewModel resets ImagePath to an empty string.
            if (!(e.NewValue is Uri uri) || uri.OriginalString.Length == 0)
            {
                return;
            }
            // A bound file path arrives as an absolute file Uri; LocalPath gives the path back.
            var frames = Compose(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);
            // The animation repeats forever whatever repeat count the GIF holds, whereas
            // XamlAnimatedGif by default follows the file's own count.
            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            TimeSpan time = TimeSpan.Zero;
            foreach (var (frame, delay) in frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += delay;
            }
            animation.Duration = time;
            image.Source = frames[0].Frame;
            image.BeginAnimation(Image.SourceProperty, animation);
            image.RaiseEvent(new RoutedEventArgs(LoadedEvent, image));
        }

        static void Image_Loaded(object sender, RoutedEventArgs e)
        {
            var image = (Image)sender;
            if (image.Source != null)
            {
                image.RaiseEvent(new RoutedEventArgs(LoadedEvent, image));
            }
        }

        /// <summary>Each GIF frame drawn over what the previous ones left, as full logical-screen bitmaps with their delays.</summary>
        static List<(BitmapSource Frame, TimeSpan Delay)> Compose(string path)
        {
            GifBitmapDecoder decoder;
            using (var stream = File.OpenRead(path))
            {
                decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }
            int width = Query(decoder.Metadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
            int height = Query(decoder.Metadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
            var canvas = new int[width * height];
            var frames = new List<(BitmapSource, TimeSpan)>();
            foreach (BitmapFrame frame in decoder.Frames)
            {
                var meta = frame.Metadata;
                int left = Query(meta, "/imgdesc/Left", 0), top = Query(meta, "/imgdesc/Top", 0);
                int delay = Query(meta, "/grctlext/Delay", 0), disposal = Query(meta, "/grctlext/Disposal", 0);
                int w = frame.PixelWidth, h = frame.PixelHeight;
                var pixels = new int[w * h];
                new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, w * 4, 0);
                int[] previous = disposal == 3 ? (int[])canvas.Clone() : null;
                for (int y = 0; y < h && top + y < height; y++)
                {
                    for (int x = 0; x < w && left + x < width; x++)
                    {
                        // GIF pixels are either opaque or fully transparent; transparent ones keep what is below.
                        if (pixels[y * w + x] >> 24 != 0)
                        {
                            canvas[(top + y) * width + left + x] = pixels[y * w + x];
                        }
                    }
                }
                var shown = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, width * 4);
                shown.Freeze();
                frames.Add((shown, TimeSpan.FromMilliseconds(delay == 0 ? 100 : delay * 10)));
                if (disposal == 2)
                {
                    for (int y = top; y < Math.Min(top + h, height); y++)
                    {
                        Array.Clear(canvas, y * width + left, Math.Max(0, Math.Min(w, width - left)));
                    }
                }
                else if (previous != null)
                {
                    canvas = previous;
                }
            }
            return frames;
        }

        static int Query(ImageMetadata metadata, string query, int fallback)
        {
            return (metadata as BitmapMetadata)?.GetQuery(query) is object value ? Convert.ToInt32(value) : fallback;
        }
    }
}
