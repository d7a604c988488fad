using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using XamlAnimatedGif;

namespace GifClient.Controls
{
    /// <summary>
    /// One cell of a puzzle template, sized by the view on the 450 canvas. It shows what PzUtil
    /// draws there: the picture (turned by Angle) scaled by ImgScale so that it covers the cell,
    /// from |ImgX|, |ImgY| on. A new picture or a new cell size places it covering the cell and
    /// centred; dragging moves it without uncovering the cell. An empty cell shows a "+".
    /// Plain properties, because PzUtil reads them on a worker thread.
    /// </summary>
    public class PzLayItem : Grid
    {
        private readonly Canvas area = new Canvas { ClipToBounds = true };
        private readonly Image image = new Image { Stretch = Stretch.Fill };
        private readonly TextBlock hint = new TextBlock
        {
            Text = "+",
            FontSize = 40,
            Foreground = new SolidColorBrush(Color.FromRgb(0xA0, 0xA8, 0xC8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The picture's size on the cell, and where a drag started.
        private double picW, picH;
        private Point dragFrom;
        private double dragX, dragY;

        public PzLayItem()
        {
            Background = new SolidColorBrush(Color.FromRgb(0xE9, 0xEC, 0xF5));
            area.Children.Add(image);
            Children.Add(area);
            Children.Add(hint);
            AnimationBehavior.AddLoadedHandler(image, (s, e) => Place());
            SizeChanged += (s, e) => Place();
        }

        private string fileName;
        /// <summary>
        /// Setting it shows the picture (a GIF plays) and places it.
        /// </summary>
        public string FileName
        {
            get => fileName;
            set
            {
                fileName = value;
                hint.Visibility = Visibility.Collapsed;
                Cursor = Cursors.SizeAll;
                AnimationBehavior.SetSourceUri(image, IsGif ? new Uri(value) : null);
                if (!IsGif)
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(value);
                    bitmap.EndInit();
                    image.Source = bitmap;
                }
                Place();
            }
        }

        public bool Empty => string.IsNullOrEmpty(fileName);

        public bool IsGif => string.Equals(Path.GetExtension(fileName), ".gif", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The cell's size on the canvas.
        /// </summary>
        public double ImgW { get; private set; }
        public double ImgH { get; private set; }

        public double ImgScale { get; private set; }

        /// <summary>
        /// Where the picture's top left lies in the cell (zero or less).
        /// </summary>
        public double ImgX { get; private set; }
        public double ImgY { get; private set; }

        private double angle;
        /// <summary>
        /// Degrees clockwise, as PzUtil.Rotate turns the picture.
        /// </summary>
        public double Angle
        {
            get => angle;
            set
            {
                angle = value;
                Place();
            }
        }

        /// <summary>
        /// Scales the turned picture to just cover the cell and centres it.
        /// </summary>
        private void Place()
        {
            ImgW = ActualWidth;
            ImgH = ActualHeight;
            if (!(image.Source is BitmapSource source))
            {
                return;
            }
            double a = angle * Math.PI / 180, cos = Math.Abs(Math.Cos(a)), sin = Math.Abs(Math.Sin(a));
            double w = cos * source.PixelWidth + sin * source.PixelHeight;
            double h = sin * source.PixelWidth + cos * source.PixelHeight;
            ImgScale = Math.Max(ImgW / w, ImgH / h);
            picW = w * ImgScale;
            picH = h * ImgScale;
            image.Width = source.PixelWidth * ImgScale;
            image.Height = source.PixelHeight * ImgScale;
            image.LayoutTransform = new RotateTransform(angle);
            Move((ImgW - picW) / 2, (ImgH - picH) / 2);
        }

        /// <summary>
        /// Puts the picture's top left at x, y, held where the picture still covers the cell.
        /// </summary>
        private void Move(double x, double y)
        {
            ImgX = Math.Min(0, Math.Max(ImgW - picW, x));
            ImgY = Math.Min(0, Math.Max(ImgH - picH, y));
            Canvas.SetLeft(image, ImgX);
            Canvas.SetTop(image, ImgY);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (Empty)
            {
                return;
            }
            dragFrom = e.GetPosition(this);
            dragX = ImgX;
            dragY = ImgY;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (IsMouseCaptured)
            {
                var p = e.GetPosition(this);
                Move(dragX + p.X - dragFrom.X, dragY + p.Y - dragFrom.Y);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
        }
    }
}
