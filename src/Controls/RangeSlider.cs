/*
 * XOf and ValueAt map values to pixels and back along the track, leaving half a thumb free at each
 * end. A press chooses which Part to drag and captures the mouse. Every later move goes through
 * Move, which passes the value to SetLower or SetUpper, or shifts both ends by the same amount.
 * Releasing the button drops the capture, and OnLostMouseCapture clears the drag. All writes use
 * SetCurrentValue, so two-way bindings on LowerValue and UpperValue stay in place and receive the
 * values. OnRender draws the track, the filled range and both thumbs from the current values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GifClient.Controls
{
    /// <summary>
    /// A slider with a lower and an upper thumb, drawn in code. Either thumb or the range between
    /// them can be dragged; a press elsewhere on the track brings the nearer thumb there. The span
    /// stays between MinSpan and MaxSpan: moving one end past MaxSpan pulls the other along.
    /// </summary>
    public class RangeSlider : Control
    {
        /// <summary>
        /// The drawn width of a thumb, and also how far from a thumb's centre a press still grabs
        /// it.
        /// </summary>
        const double ThumbWidth = 10;
        // The smallest UpperValue - LowerValue, so the range is never empty.
        const double MinSpan = 0.1;

        enum Part { None, Lower, Upper, Range }

        /// <summary>
        /// drag is the part being moved. grab is the value distance from LowerValue to the press
        /// point in a range drag, so the range keeps its place under the pointer.
        /// </summary>
        Part drag;
        double grab;

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(nameof(LowerValue), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double LowerValue
        {
            get => (double)GetValue(LowerValueProperty);
            set => SetValue(LowerValueProperty, value);
        }

        public static readonly DependencyProperty UpperValueProperty = DependencyProperty.Register(nameof(UpperValue), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double UpperValue
        {
            get => (double)GetValue(UpperValueProperty);
            set => SetValue(UpperValueProperty, value);
        }

        /// <summary>
        /// The largest UpperValue - LowerValue; a smaller new limit shortens the range at once.
        /// </summary>
        public static readonly DependencyProperty MaxSpanProperty = DependencyProperty.Register(nameof(MaxSpan), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(double.PositiveInfinity, (d, e) =>
            {
                var s = (RangeSlider)d;
                // Only UpperValue moves here. Example: LowerValue 2 and UpperValue 10 with a new
                // MaxSpan of 5 give UpperValue 7.
                if (s.UpperValue - s.LowerValue > s.MaxSpan)
                {
                    s.SetCurrentValue(UpperValueProperty, s.LowerValue + s.MaxSpan);
                }
            }));

        public double MaxSpan
        {
            get => (double)GetValue(MaxSpanProperty);
            set => SetValue(MaxSpanProperty, value);
        }

        /// <summary>
        /// The control asks for no width of its own and a fixed height of 32; layout supplies the
        /// width.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) => new Size(0, 32);

        double XOf(double v)
        {
            // Example: Minimum 0, Maximum 10 and ActualWidth 210 leave 200 pixels of travel, so v
            // = 5 gives f = 0.5 and x = 5 + 100 = 105. Values outside the limits sit at the ends,
            // and a Maximum not above Minimum puts every value at the left.
            double f = Maximum > Minimum ? Math.Clamp((v - Minimum) / (Maximum - Minimum), 0, 1) : 0;
            return ThumbWidth / 2 + f * Math.Max(0, ActualWidth - ThumbWidth);
        }

        double ValueAt(double x)
        {
            // This is the inverse of XOf, so with the same numbers x = 105 gives 5. A pointer
            // beyond either end clamps to Minimum or Maximum.
            double f = ActualWidth > ThumbWidth ? Math.Clamp((x - ThumbWidth / 2) / (ActualWidth - ThumbWidth), 0, 1) : 0;
            return Minimum + f * (Maximum - Minimum);
        }

        void SetLower(double v)
        {
            // Example: with UpperValue 3, v = 5 is held at 2.9. The Math.Max keeps the clamp's
            // upper limit from falling below Minimum when UpperValue is within MinSpan of it. If
            // MaxSpan is 2, a lower value of 0.5 then pulls UpperValue down to 2.5.
            v = Math.Clamp(v, Minimum, Math.Max(Minimum, UpperValue - MinSpan));
            SetCurrentValue(LowerValueProperty, v);
            if (UpperValue - v > MaxSpan)
            {
                SetCurrentValue(UpperValueProperty, v + MaxSpan);
            }
        }

        void SetUpper(double v)
        {
            // This mirrors SetLower. Math.Min keeps the lowest allowed value from rising above
            // Maximum when LowerValue is within MinSpan of it.
            v = Math.Clamp(v, Math.Min(LowerValue + MinSpan, Maximum), Maximum);
            SetCurrentValue(UpperValueProperty, v);
            if (v - LowerValue > MaxSpan)
            {
                SetCurrentValue(LowerValueProperty, v - MaxSpan);
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            double x = e.GetPosition(this).X, xl = XOf(LowerValue), xu = XOf(UpperValue);
            // A press within reach of both thumbs picks the lower one when it falls left of the
            // lower thumb's centre, and the upper one otherwise.
            if (Math.Abs(x - xl) <= ThumbWidth && Math.Abs(x - xu) <= ThumbWidth)
            {
                // Thumbs on top of each other: the side of the press decides.
                drag = x < xl ? Part.Lower : Part.Upper;
            }
            else if (Math.Abs(x - xl) <= ThumbWidth)
            {
                drag = Part.Lower;
            }
            else if (Math.Abs(x - xu) <= ThumbWidth)
            {
                drag = Part.Upper;
            }
            else if (x > xl && x < xu)
            {
                // A press between the thumbs drags the whole range.
                drag = Part.Range;
                grab = ValueAt(x) - LowerValue;
            }
            else
            {
                // A press left of the lower thumb moves the lower end, and one right of the upper
                // thumb moves the upper end. Move runs at once, so that end jumps to the press.
                drag = x < xl ? Part.Lower : Part.Upper;
                Move(x);
            }
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (drag != Part.None)
            {
                Move(e.GetPosition(this).X);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            drag = Part.None;
        }

        void Move(double x)
        {
            double v = ValueAt(x);
            if (drag == Part.Lower)
            {
                SetLower(v);
            }
            else if (drag == Part.Upper)
            {
                SetUpper(v);
            }
            else
            {
                double span = UpperValue - LowerValue;
                // The span stays fixed, and the lower end is held between Minimum and Maximum -
                // span. Example: Minimum 0, Maximum 10, span 3 and grab 1 with v = 9 give 8, which
                // is held at 7, so the range becomes 7..10.
                double lower = Math.Max(Minimum, Math.Min(v - grab, Maximum - span));
                SetCurrentValue(LowerValueProperty, lower);
                SetCurrentValue(UpperValueProperty, lower + span);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double mid = ActualHeight / 2, xl = XOf(LowerValue), xu = XOf(UpperValue);
            var track = new SolidColorBrush(Color.FromRgb(0xDD, 0xE0, 0xEA));
            // Both the range fill and the thumb outlines use Foreground, so setting it recolours
            // the slider.
            var pen = new Pen(Foreground, 2);
            // The transparent ground takes the mouse over the whole control.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            dc.DrawRoundedRectangle(track, null, new Rect(ThumbWidth / 2, mid - 3, Math.Max(0, ActualWidth - ThumbWidth), 6), 3, 3);
            dc.DrawRectangle(Foreground, null, new Rect(xl, mid - 3, Math.Max(0, xu - xl), 6));
            dc.DrawRoundedRectangle(Brushes.White, pen, new Rect(xl - ThumbWidth / 2, mid - 12, ThumbWidth, 24), 3, 3);
            dc.DrawRoundedRectangle(Brushes.White, pen, new Rect(xu - ThumbWidth / 2, mid - 12, ThumbWidth, 24), 3, 3);
        }
    }
}
