using System.Windows;
using System.Windows.Controls;

namespace GifClient.Controls
{
    /// <summary>
    /// Lays out its children as the cells of a puzzle template, where PzUtil.DrawLayoutNN puts them:
    /// child i in cell i, CellBorder between and around the cells; children past the layout's cells
    /// get no room.
    /// </summary>
    public class PzLayoutPanel : Panel
    {
        public static readonly DependencyProperty LayoutTypeProperty = DependencyProperty.Register(
            nameof(LayoutType), typeof(string), typeof(PzLayoutPanel),
            new FrameworkPropertyMetadata("00", FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public string LayoutType
        {
            get => (string)GetValue(LayoutTypeProperty);
            set => SetValue(LayoutTypeProperty, value);
        }

        public static readonly DependencyProperty CellBorderProperty = DependencyProperty.Register(
            nameof(CellBorder), typeof(double), typeof(PzLayoutPanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public double CellBorder
        {
            get => (double)GetValue(CellBorderProperty);
            set => SetValue(CellBorderProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var rects = CellRects(LayoutType, availableSize.Width, availableSize.Height, CellBorder);
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Measure(i < rects.Length ? rects[i].Size : new Size());
            }
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var rects = CellRects(LayoutType, finalSize.Width, finalSize.Height, CellBorder);
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Arrange(i < rects.Length ? rects[i] : new Rect());
            }
            return finalSize;
        }

        /// <summary>
        /// The cells of a layout on a w x h canvas with border b, in PzUtil's index order and sizes.
        /// </summary>
        public static Rect[] CellRects(string layoutType, double w, double h, double b)
        {
            var g = Grid(w, h, b, 2, 2);
            switch (layoutType)
            {
                case "00": return Grid(w, h, b, 2, 1);
                case "01": return Grid(w, h, b, 1, 2);
                // 02: the left cell full height, the right column split; 03: the other way round,
                // with the full-height cell second.
                case "02": return new[] { Rect.Union(g[0], g[2]), g[1], g[3] };
                case "03": return new[] { g[0], Rect.Union(g[1], g[3]), g[2] };
                // 04: one full-width cell on top of two; 05: two on top of one.
                case "04": return new[] { Rect.Union(g[0], g[1]), g[2], g[3] };
                case "05": return new[] { g[0], g[1], Rect.Union(g[2], g[3]) };
                case "06": return g;
                case "07": return Grid(w, h, b, 1, 3);
                case "08": return Grid(w, h, b, 3, 1);
                case "09":
                    // Two rows, each one unit and two units wide (a third of the width less the
                    // three borders), narrow first on top and wide first below.
                    double u = (w - b * 3) / 3, rh = (h - b * 3) / 2;
                    return new[]
                    {
                        new Rect(b, b, u, rh), new Rect(b * 2 + u, b, u * 2, rh),
                        new Rect(b, b * 2 + rh, u * 2, rh), new Rect(b * 2 + u * 2, b * 2 + rh, u, rh)
                    };
                case "10": return Grid(w, h, b, 1, 4);
                case "11": return Grid(w, h, b, 4, 1);
                case "12": return Grid(w, h, b, 2, 3);
                case "13": return Grid(w, h, b, 3, 3);
            }
            return new Rect[0];
        }

        /// <summary>
        /// Equal cells in rows, left to right then top to bottom, a border around each.
        /// </summary>
        private static Rect[] Grid(double w, double h, double b, int cols, int rows)
        {
            double cw = (w - b * (cols + 1)) / cols, ch = (h - b * (rows + 1)) / rows;
            var rects = new Rect[cols * rows];
            for (int i = 0; i < rects.Length; i++)
            {
                rects[i] = new Rect(b + i % cols * (cw + b), b + i / cols * (ch + b), cw, ch);
            }
            return rects;
        }
    }
}
