/*
 * Turns mouse drags on a timeline strip into a millisecond range. ToX maps a time to a pixel by
 * its share of Maximum, OnRender dims everything outside the range and draws the two handles, and
 * HandleAt picks the handle a press lands on. A press stores that handle in dragging and captures
 * the mouse, and each move writes the matching end. Releasing the button only drops the capture;
 * OnLostMouseCapture then clears the drag and raises CropChanged, so the event fires once per drag
 * whether the button was released or the capture was taken away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GifClient.Controls
{
    /// <summary>
    /// The editor's timeline trim control: a range from StartTime to EndTime in milliseconds of
    /// 0..Maximum, drawn over the timeline, with a handle at each end to drag. CropChanged is raised
    /// when a drag ends; a new Maximum resets the range to the whole length.
    /// </summary>
    public class CropControl : Control
    {
        /// <summary>
        /// The drawn width of each handle in pixels, and also how far from a handle's centre a
        /// press still counts as hitting it.
        /// </summary>
        private const double HandleWidth = 8;
        private static readonly Brush HandleBrush = new SolidColorBrush(Color.FromRgb(0x5B, 0x6C, 0xF9));
        private static readonly Brush DimBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
        private static readonly Pen RangePen = new Pen(HandleBrush, 2);

        // 0: no drag, 1: the start handle, 2: the end handle.
        private int dragging;

        /// <summary>
        /// Freezing makes the static brushes and pen unchangeable, so every instance can share them
        /// without change tracking.
        /// </summary>
        static CropControl()
        {
            HandleBrush.Freeze();
            DimBrush.Freeze();
            RangePen.Freeze();
        }

        /// <summary>
        /// Two-way binding by default lets the value a drag writes with SetCurrentValue flow back
        /// to the bound source, and AffectsRender redraws the strip on each change.
        /// </summary>
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register(nameof(StartTime), typeof(double), typeof(CropControl),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

        public double StartTime
        {
            get => (double)GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register(nameof(EndTime), typeof(double), typeof(CropControl),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

        public double EndTime
        {
            get => (double)GetValue(EndTimeProperty);
            set => SetValue(EndTimeProperty, value);
        }

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(CropControl),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnMaximumChanged));

        /// <summary>
        /// The timeline's length in milliseconds.
        /// </summary>
        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public static readonly RoutedEvent CropChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(CropChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CropControl));

        public event RoutedEventHandler CropChanged
        {
            add => AddHandler(CropChangedEvent, value);
            remove => RemoveHandler(CropChangedEvent, value);
        }

        /// <summary>
        /// A new length selects all of it: setting Maximum to 3000 gives StartTime 0 and EndTime
        /// 3000. SetCurrentValue keeps any bindings on the two properties in place.
        /// </summary>
        private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (CropControl)d;
            c.SetCurrentValue(StartTimeProperty, 0d);
            c.SetCurrentValue(EndTimeProperty, (double)e.NewValue);
        }

        /// <summary>
        /// Example: with Maximum 4000 and ActualWidth 400, time 1000 maps to x = 100. A Maximum of
        /// zero or less gives 0 rather than dividing by it.
        /// </summary>
        private double ToX(double time) => Maximum > 0 ? time / Maximum * ActualWidth : 0;

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole strip take the mouse.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Without a length only the transparent hit area is drawn.
            if (Maximum <= 0) return;
            var xs = ToX(StartTime);
            var xe = ToX(EndTime);
            dc.DrawRectangle(DimBrush, null, new Rect(0, 0, xs, ActualHeight));
            // The right dimmed part runs from xe to the edge, and Math.Max keeps its width from
            // going negative.
            dc.DrawRectangle(DimBrush, null, new Rect(xe, 0, Math.Max(0, ActualWidth - xe), ActualHeight));
            dc.DrawRectangle(null, RangePen, new Rect(xs, 1, Math.Max(0, xe - xs), Math.Max(0, ActualHeight - 2)));
            // The start handle lies inside the range from xs rightward, and the end handle ends at
            // xe; Math.Max keeps it on the strip when xe is under one handle width.
            dc.DrawRectangle(HandleBrush, null, new Rect(xs, 0, HandleWidth, ActualHeight));
            dc.DrawRectangle(HandleBrush, null, new Rect(Math.Max(0, xe - HandleWidth), 0, HandleWidth, ActualHeight));
        }

        /// <summary>
        /// The handle under x: 1 for the start, 2 for the end, 0 for none; the nearer wins.
        /// </summary>
        private int HandleAt(double x)
        {
            if (Maximum <= 0) return 0;
            // Distances are measured to the handle centres, xs + 4 and xe - 4. With xs = 100 and
            // xe = 300, x = 106 gives ds = 2 and picks the start, while x = 120 gives ds = 16,
            // more than 8, and picks neither. A tie goes to the start.
            var ds = Math.Abs(x - (ToX(StartTime) + HandleWidth / 2));
            var de = Math.Abs(x - (ToX(EndTime) - HandleWidth / 2));
            if (Math.Min(ds, de) > HandleWidth) return 0;
            return ds <= de ? 1 : 2;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            dragging = HandleAt(e.GetPosition(this).X);
            // A press away from the handles is left unhandled so it passes on to other handlers.
            if (dragging == 0) return;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var x = e.GetPosition(this).X;
            if (dragging == 0)
            {
                Cursor = HandleAt(x) == 0 ? null : Cursors.SizeWE;
                return;
            }
            // Whole milliseconds, at least 1 ms between the two ends.
            var t = Math.Round(x / ActualWidth * Maximum);
            if (dragging == 1)
                SetCurrentValue(StartTimeProperty, Math.Clamp(t, 0, EndTime - 1));
            else
                SetCurrentValue(EndTimeProperty, Math.Clamp(t, StartTime + 1, Maximum));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragging != 0)
            {
                // Losing the capture ends the drag and raises CropChanged.
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // A capture loss outside a drag raises nothing.
            if (dragging == 0) return;
            dragging = 0;
            RaiseEvent(new RoutedEventArgs(CropChangedEvent, this));
        }
    }
}
