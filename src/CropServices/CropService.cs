using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GifClient.CropServices
{
    /// <summary>
    /// The crop area over an element, drawn and dragged on an adorner. Areas are in the element's units as they are
    /// drawn now, that is times the scale of a Viewbox around the element: the units CropView turns into pixels by
    /// dividing by its zoom.
    /// </summary>
    public class CropService
    {
        private readonly CropAdorner adorner;

        public CropService(FrameworkElement element, Action<Rect> changed)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            // CropView makes a new service when it is loaded again: the old adorner leaves the element.
            foreach (var old in layer.GetAdorners(element) ?? new Adorner[0])
            {
                if (old is CropAdorner)
                    layer.Remove(old);
            }
            adorner = new CropAdorner(element, changed);
            layer.Add(adorner);
        }

        public Adorner Adorner => adorner;

        public void InitArea(Rect rect) => adorner.SetArea(rect);

        /// <summary>
        /// Keeps w:h in the drags from now on; 0, 0 frees it.
        /// </summary>
        public void SetRatio(int w, int h) => adorner.Ratio = h == 0 ? 0 : (double)w / h;

        public CropArea GetCroppedArea() => new CropArea { CroppedRectAbsolute = adorner.Area };

        public void Clear() => adorner.SetArea(Rect.Empty);
    }

    public class CropArea
    {
        public Rect CroppedRectAbsolute { get; set; }
    }

    internal class CropAdorner : Adorner
    {
        private enum Drag { None, Pending, New, Move, Resize }

        private const double HandleSize = 8, Grip = 6, MinSize = 4;
        private static readonly Brush Shade = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        private static readonly Pen Line = new Pen(new SolidColorBrush(Color.FromRgb(0x5B, 0x6C, 0xF9)), 1.5);

        private readonly Action<Rect> changed;
        private Drag drag;
        private Point start;
        private Rect startArea;
        // The handle held: -1 the left / top side, 1 the right / bottom side, 0 neither.
        private int hx, hy;

        public CropAdorner(UIElement element, Action<Rect> changed) : base(element)
        {
            this.changed = changed;
        }

        public Rect Area { get; private set; } = Rect.Empty;

        public double Ratio { get; set; }

        /// <summary>
        /// Sets the area inside the element and reports it; an empty rect removes it without a report.
        /// </summary>
        public void SetArea(Rect rect)
        {
            Area = rect.IsEmpty ? rect : Fit(rect);
            InvalidateVisual();
            if (!Area.IsEmpty)
                changed(Area);
        }

        /// <summary>
        /// The scale the element is drawn at (the Viewbox's), read from its transform to the adorner layer.
        /// </summary>
        private double Scale()
        {
            var size = AdornedElement.RenderSize;
            if (size.Width == 0 || !(VisualTreeHelper.GetParent(this) is Visual layer))
                return 1;
            return AdornedElement.TransformToVisual(layer).TransformBounds(new Rect(size)).Width / size.Width;
        }

        private Rect Bounds()
        {
            var s = Scale();
            return new Rect(0, 0, AdornedElement.RenderSize.Width * s, AdornedElement.RenderSize.Height * s);
        }

        private Point Pos(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            var s = Scale();
            return new Point(p.X * s, p.Y * s);
        }

        private Point Clamp(Point p)
        {
            var b = Bounds();
            return new Point(Math.Max(0, Math.Min(p.X, b.Width)), Math.Max(0, Math.Min(p.Y, b.Height)));
        }

        private Rect Fit(Rect r)
        {
            var b = Bounds();
            r.Width = Math.Min(r.Width, b.Width);
            r.Height = Math.Min(r.Height, b.Height);
            r.X = Math.Max(0, Math.Min(r.X, b.Width - r.Width));
            r.Y = Math.Max(0, Math.Min(r.Y, b.Height - r.Height));
            return r;
        }

        /// <summary>
        /// A w x h area from corner a towards sx, sy, kept at the ratio and inside the element. lead 1: the width
        /// decides the height, 2: the other way round, 0: the larger of the two wins.
        /// </summary>
        private Rect Span(Point a, int sx, int sy, double w, double h, int lead)
        {
            var b = Bounds();
            double maxW = sx > 0 ? b.Width - a.X : a.X, maxH = sy > 0 ? b.Height - a.Y : a.Y;
            w = Math.Max(w, MinSize);
            h = Math.Max(h, MinSize);
            if (Ratio > 0)
            {
                if (lead == 1 || lead == 0 && w / h > Ratio)
                    h = w / Ratio;
                else
                    w = h * Ratio;
                if (w > maxW) { w = maxW; h = w / Ratio; }
                if (h > maxH) { h = maxH; w = h * Ratio; }
            }
            else
            {
                w = Math.Min(w, maxW);
                h = Math.Min(h, maxH);
            }
            return new Rect(sx > 0 ? a.X : a.X - w, sy > 0 ? a.Y : a.Y - h, w, h);
        }

        private void Hit(Point p, out int x, out int y)
        {
            x = y = 0;
            var r = Area;
            if (r.IsEmpty)
                return;
            r.Inflate(Grip, Grip);
            if (!r.Contains(p))
                return;
            x = Math.Abs(p.X - Area.Left) <= Grip ? -1 : Math.Abs(p.X - Area.Right) <= Grip ? 1 : 0;
            y = Math.Abs(p.Y - Area.Top) <= Grip ? -1 : Math.Abs(p.Y - Area.Bottom) <= Grip ? 1 : 0;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Handled, so the root grid of CropView does not raise it here a second time.
            e.Handled = true;
            if (drag != Drag.None || !CaptureMouse())
                return;
            start = Clamp(Pos(e));
            startArea = Area;
            Hit(start, out hx, out hy);
            drag = hx != 0 || hy != 0 ? Drag.Resize : Area.Contains(start) ? Drag.Move : Drag.Pending;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var p = Pos(e);
            if (drag == Drag.None)
            {
                Hit(p, out int x, out int y);
                Cursor = x != 0 && y != 0 ? (x == y ? Cursors.SizeNWSE : Cursors.SizeNESW)
                    : x != 0 ? Cursors.SizeWE : y != 0 ? Cursors.SizeNS : Area.Contains(p) ? Cursors.SizeAll : Cursors.Cross;
                return;
            }
            p = Clamp(p);
            if (drag == Drag.Pending)
            {
                // A click without a drag keeps the area.
                if (Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                drag = Drag.New;
            }
            Rect r;
            if (drag == Drag.Move)
            {
                r = startArea;
                r.Offset(p.X - start.X, p.Y - start.Y);
                r = Fit(r);
            }
            else if (drag == Drag.New)
            {
                r = Span(start, p.X < start.X ? -1 : 1, p.Y < start.Y ? -1 : 1, Math.Abs(p.X - start.X), Math.Abs(p.Y - start.Y), 0);
            }
            else
            {
                // The side or corner opposite the handle stays; an edge handle changes one side, the ratio the other.
                int sx = hx == 0 ? 1 : hx, sy = hy == 0 ? 1 : hy;
                var a = new Point(sx > 0 ? startArea.Left : startArea.Right, sy > 0 ? startArea.Top : startArea.Bottom);
                r = Span(a, sx, sy, hx == 0 ? startArea.Width : sx * (p.X - a.X), hy == 0 ? startArea.Height : sy * (p.Y - a.Y),
                    hy == 0 ? 1 : hx == 0 ? 2 : 0);
            }
            Area = r;
            InvalidateVisual();
            changed(r);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
            drag = Drag.None;
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            drag = Drag.None;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var s = Scale();
            var b = Bounds();
            // Drawn in the area's units, so the lines and handles keep their size whatever the scale.
            dc.PushTransform(new ScaleTransform(1 / s, 1 / s));
            // Transparent, not empty: the whole element takes the mouse.
            dc.DrawRectangle(Brushes.Transparent, null, b);
            var r = Area;
            if (!r.IsEmpty)
            {
                dc.DrawGeometry(Shade, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(b), new RectangleGeometry(r)));
                dc.DrawRectangle(null, Line, r);
                double[] xs = { r.Left, r.Left + r.Width / 2, r.Right }, ys = { r.Top, r.Top + r.Height / 2, r.Bottom };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        if (i != 1 || j != 1)
                            dc.DrawRectangle(Brushes.White, Line, new Rect(xs[i] - HandleSize / 2, ys[j] - HandleSize / 2, HandleSize, HandleSize));
                    }
                }
            }
            dc.Pop();
        }
    }
}
