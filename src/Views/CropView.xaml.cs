/*
 * Lets the user pick a crop rectangle over a loaded animation and keeps three copies of it in
 * step: the on-screen rect in rec, the adorner area held by CropService, and the pixel rect in the
 * view model. GetRect is handed to CropService as its callback and turns screen units into image
 * pixels through zoom and ViewModel.Sz. The width and height boxes go the other way, turning typed
 * pixels into screen units and pushing them into CropService.InitArea. Viewbox resizes rescale the
 * stored rect, and the ratio combo box constrains its shape.
 */
using GifClient.Ext;
using GifClient.ViewModels;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GifClient.Views
{
    /// <summary>
    /// CropView.xaml 的交互逻辑
    /// </summary>
    public partial class CropView : UserControl
    {
        /// <summary>
        /// Read once from DataContext in the constructor; a DataContext set later does not update
        /// it.
        /// </summary>
        private readonly CropViewModel ViewModel;

        /// <summary>
        /// This view's viewbox scale. It starts as NaN, so no rect is converted until the first
        /// size change stores a positive scale.
        /// </summary>
        private double zoom = double.NaN;

        public CropServices.CropService CropService { get; private set; }

        /// <summary>
        /// Last width text the box accepted. A rejected entry is written back from it, and matching
        /// text ends the handler early, so that write-back does not run the checks again.
        /// </summary>
        private string lastWidth;
        private string lastHeight;

        /// <summary>
        /// Mouse presses on the grid are re-raised on the adorner; before CropService exists they
        /// are dropped.
        /// </summary>
        private void RootGrid_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CropService?.Adorner.RaiseEvent(e);
        }

        private void RootGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CropService?.Adorner.RaiseEvent(e);
        }

        public CropView()
        {
            InitializeComponent();
            ViewModel = DataContext as CropViewModel;
            vbox.SizeChanged += Vbox_SizeChanged;
            Loaded += (s, e) =>
            {
                // A resolution of 0 means none was set, so the screen's vertical DPI is used, for
                // example 96 at 100% scaling.
                if (ViewModel.Resolution == 0)
                {
                    ViewModel.Resolution = VisualTreeHelper.GetDpi(this).PixelsPerInchY;
                }
                // Clearing the service on each load makes the next animation load build a fresh
                // one over lg.
                CropService = null;
            };
        }

        /// <summary>
        /// Keeps the on-screen crop rect the same relative to the image when the viewbox scale
        /// changes. If the scale goes from 0.5 to 1.0, factor is 2 and a 100-wide rect becomes 200.
        /// </summary>
        private void Vbox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var scale = vbox.GetScaleFactor();
            if (scale > 0)
            {
                // On the first call zoom is NaN, so factor is NaN. The rect is rescaled only if it is
                // already non-empty.
                var factor = scale / zoom;
                zoom = scale;
                var rect = rec.Rect;
                if (!rect.IsEmpty)
                {
                    rect.X *= factor;
                    rect.Y *= factor;
                    rect.Width *= factor;
                    rect.Height *= factor;
                    CropService?.InitArea(rect);
                }
            }
        }

        /// <summary>
        /// Stores the screen rect in rec for later rescaling, then converts it to image pixels:
        /// with zoom 0.5 and Sz 2, a 150-wide rect becomes 150 / 0.5 * 2 = 600. Convert.ToInt32
        /// rounds halves to even.
        /// </summary>
        private void GetRect(Rect rect)
        {
            // A zoom of zero or below stops the conversion here.
            if (zoom <= 0) return;
            rec.Rect = rect;
            var w = Convert.ToInt32(rect.Width / zoom * ViewModel.Sz);
            var h = Convert.ToInt32(rect.Height / zoom * ViewModel.Sz);
            var l = Convert.ToInt32(rect.Left / zoom * ViewModel.Sz);
            var t = Convert.ToInt32(rect.Top / zoom * ViewModel.Sz);
            rw.Text = w.ToString();
            rh.Text = h.ToString();
            ViewModel.Rect = new Int32Rect(l, t, w, h);
        }

        private void img_AnimationLoaded(object sender, RoutedEventArgs e)
        {
            // The service is created once per load; later animation loads reuse it with the same
            // lg and callback.
            if (CropService == null)
            {
                CropService = new CropServices.CropService(lg, GetRect);
            }
            // Polls every 30 ms off the UI thread until img has a non-zero width; ActualWidth is
            // read through the dispatcher because it belongs to the UI thread.
            Task.Run(async () =>
            {
                bool b = true;
                do
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        b = img.ActualWidth == 0;
                    });
                    await Task.Delay(30);
                } while (b);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Rect rect;
                    // With no saved pixel rect, a default covers the middle 60%: on a 500 x 400
                    // layer that is (100, 80, 300, 240). Otherwise the last screen rect in rec is
                    // restored.
                    if (ViewModel.Rect.IsEmpty)
                    {
                        rect = new Rect(lg.ActualWidth * 0.2, lg.ActualHeight * 0.2, lg.ActualWidth * 0.6, lg.ActualHeight * 0.6);
                    }
                    else
                    {
                        rect = rec.Rect;
                    }
                    CropService.InitArea(rect);
                    // The loading ring is hidden only after the area is set.
                    ring.Visibility = Visibility.Collapsed;
                });
            });
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CropService == null) return;
            // Tag "0" means a free ratio; any other tag is read as "w:h".
            string v = ((e.AddedItems[0] as ComboBoxItem).Tag).ToString();
            if (v == "0")
            {
                CropService.SetRatio(0, 0);
            }
            else
            {
                var vl = v.Split(':');
                CropService.SetRatio(Convert.ToInt32(vl[0]), Convert.ToInt32(vl[1]));
                // The current area keeps its origin and is fitted to the ratio, width first: 16:9
                // on 400 x 300 gives 400 x 225, while 9:16 would need a height of about 711, so
                // the height stays 300 and the width becomes 168.75.
                var rt = Convert.ToInt32(vl[0]) / Convert.ToDouble(vl[1]);
                var rc = CropService.GetCroppedArea().CroppedRectAbsolute;
                var nw = rc.Width;
                var nh = nw / rt;
                if (nh > rc.Height)
                {
                    nh = rc.Height;
                    nw = nh * rt;
                }
                rc.Size = new Size(nw, nh);
                CropService.InitArea(rc);
            }
        }

        private void rw_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            // Non-digits are stripped; setting Text raises this handler again with the clean text,
            // so this pass stops here.
            var digits = new Regex("[^\\d]").Replace(tb.Text, "");
            if (digits != tb.Text)
            {
                tb.Text = digits;
                tb.Select(tb.Text.Length, 0);
                return;
            }
            if (lastWidth == tb.Text) return;
            // The bounds check adds the model rect's pixel left to the typed width and compares
            // the sum with img.ActualWidth; going past it restores the last accepted width.
            var aw = img.ActualWidth;
            var l = ViewModel.Rect.X;
            var ah = img.ActualHeight;
            var t = ViewModel.Rect.Y;
            var ratio = ((cobRatio.SelectedItem as ComboBoxItem).Tag).ToString();
            double sw = 1;
            // Empty text counts as a width of 1.
            if (!string.IsNullOrWhiteSpace(tb.Text))
            {
                sw = Convert.ToDouble(tb.Text);
            }
            var rect = rec.Rect;
            if (ratio == "0")
            {
                if (l + sw > aw)
                {
                    tb.Text = lastWidth;
                    tb.SelectionStart = tb.Text.Length;
                    return;
                }
                rect.Width = sw * zoom;
            }
            else
            {
                // With a fixed ratio the height follows the width: 16:9 with width 320 gives 180,
                // which is checked against the image height from the model rect's top and written
                // to rh.
                var vl = ratio.Split(':');
                var rt = Convert.ToInt32(vl[0]) / Convert.ToDouble(vl[1]);
                var h = sw / rt;
                if (t + h > ah)
                {
                    tb.Text = lastWidth;
                    tb.SelectionStart = tb.Text.Length;
                    return;
                }
                rh.Text = Convert.ToInt32(h).ToString();
                // Typed pixels become screen units by multiplying by zoom.
                rect.Width = sw * zoom;
                rect.Height = h * zoom;
            }
            lastWidth = tb.Text;
            CropService.InitArea(rect);
        }

        /// <summary>
        /// Mirrors rw_TextChanged with the axes swapped: a fixed ratio derives the width as height
        /// times ratio, so 180 at 16:9 gives 320, checked against the image width.
        /// </summary>
        private void rh_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            // 校验格式
            var digits = new Regex("[^\\d]").Replace(tb.Text, "");
            if (digits != tb.Text)
            {
                tb.Text = digits;
                tb.Select(tb.Text.Length, 0);
                return;
            }
            // The last accepted height has the same role as lastWidth does for the width.
            if (lastHeight == tb.Text) return;
            var aw = img.ActualWidth;
            var l = ViewModel.Rect.X;
            var ah = img.ActualHeight;
            var t = ViewModel.Rect.Y;
            var ratio = ((cobRatio.SelectedItem as ComboBoxItem).Tag).ToString();
            var rect = rec.Rect;

            // 如果高度变化，但是整个区域长宽比不变，计算新的宽度来设置区域比例
            double sh = 1;
            if (!string.IsNullOrWhiteSpace(tb.Text))
            {
                sh = Convert.ToDouble(tb.Text);
            }
            if (ratio == "0")
            {
                if (t + sh > ah)
                {
                    tb.Text = lastHeight;
                    tb.SelectionStart = tb.Text.Length;
                    return;
                }
                rect.Height = sh * zoom;
            }
            else
            {
                var vl = ratio.Split(':');
                var rt = Convert.ToInt32(vl[0]) / Convert.ToDouble(vl[1]);
                var w = sh * rt;
                if (l + w > aw)
                {
                    tb.Text = lastHeight;
                    tb.SelectionStart = tb.Text.Length;
                    return;
                }
                rw.Text = Convert.ToInt32(w).ToString();
                rect.Height = sh * zoom;
                rect.Width = w * zoom;
            }
            lastHeight = tb.Text;
            CropService.InitArea(rect);
        }

        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            ViewModel.DragEnterCmd.Execute(e);
        }

        private async void DropArea_Drop(object sender, DragEventArgs e)
        {
            await ViewModel.DropUploadAsync(e);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // All three copies of the rect are cleared; with ViewModel.Rect empty, the next
            // animation load falls back to the default middle area.
            rec.Rect = Rect.Empty;
            ViewModel.Rect = Int32Rect.Empty;
            CropService?.Clear();
        }
    }
}
