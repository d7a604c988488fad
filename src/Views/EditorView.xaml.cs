/*
 * Forwards size, crop and drag-and-drop events to EditorViewModel and handles zoom, flip and pan
 * of the preview itself. Zoom and flip share vboxct: the magnitude of ScaleX and ScaleY is the
 * zoom and their sign is the flip, so each handler keeps the other part intact. Panning is held in
 * vboxtt and is fed from the scroll viewer's offsets.
 */
using GifClient.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GifClient.Views
{
    /// <summary>
    /// EditorView.xaml 的交互逻辑
    /// </summary>
    public partial class EditorView : UserControl
    {
        private EditorViewModel vm;

        public EditorView()
        {
            InitializeComponent();

            // Read once from DataContext; the subscription below needs it to be non-null.
            vm = DataContext as EditorViewModel;
            // A new pattern resets the view model's range to the whole length, also when the
            // length stays the same (Reverse).
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(EditorViewModel.Pattern))
                {
                    crop.StartTime = 0;
                    crop.EndTime = crop.Maximum;
                }
            };
        }

        private void GenerateView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The view model gets the size of mgrid, not of this control.
            vm.SetCWH(mgrid.ActualWidth, mgrid.ActualHeight);
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // When the content grows, both scrollbars are centred; otherwise, at a zoom magnitude
            // of 1, the pan is cleared.
            if (e.ExtentWidthChange > 0 || e.ExtentHeightChange > 0)
            {
                if (e.ExtentHeight > e.ViewportHeight)
                {
                    ssc.ScrollToVerticalOffset((e.ExtentHeight - e.ViewportHeight) / 2);
                }
                if (e.ExtentWidth > e.ViewportWidth)
                {
                    ssc.ScrollToHorizontalOffset((e.ExtentWidth - e.ViewportWidth) / 2);
                }
            }
            else if (Math.Abs(vboxct.ScaleX) == 1)
            {
                vboxtt.X = 0;
                vboxtt.Y = 0;
            }

            if (e.VerticalChange != 0)
            {
                // Scroll offsets become a pan measured from the centred position: extent 1000 and
                // viewport 600 give a middle of 200, so offset 250 moves the content up by 50.
                var middle = (e.ExtentHeight - e.ViewportHeight) / 2;
                vboxtt.Y = -(e.VerticalOffset - middle);
            }

            if (e.HorizontalChange != 0)
            {
                var middle = (e.ExtentWidth - e.ViewportWidth) / 2;
                vboxtt.X = -(e.HorizontalOffset - middle);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Resets pan and zoom to 1 while keeping each flip sign.
            vboxtt.X = 0;
            vboxtt.Y = 0;
            vboxct.ScaleX = vboxct.ScaleX > 0 ? 1 : -1;
            vboxct.ScaleY = vboxct.ScaleY > 0 ? 1 : -1;
            // StartNew with an async lambda returns Task<Task>, so Wait blocks only until the
            // first await; the repeated reset runs 100 ms later through the dispatcher.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(100);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    vboxtt.X = 0;
                    vboxtt.Y = 0;
                    vboxct.ScaleX = vboxct.ScaleX > 0 ? 1 : -1;
                    vboxct.ScaleY = vboxct.ScaleY > 0 ? 1 : -1;
                });
            }).Wait();
        }

        private void Grid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // The data grid drops to 0.01 opacity while the sender is visible and returns to
                // full opacity when it is hidden.
                grid_data.Opacity = 0.01;
            }
            else
            {
                grid_data.Opacity = 1;
            }
        }

        private void CropControl_CropChanged(object sender, RoutedEventArgs e)
        {
            vm.CropChangedCmd.Execute(e);
        }

        private void StackPanel_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private async void StackPanel_Drop(object sender, DragEventArgs e)
        {
            await vm.DropUploadAsync(e);
        }

        private void ComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var cob = sender as ComboBox;
            // The candidate is the current text with the input appended, so "12" plus "a" is
            // rejected; caret position and selection are not taken into account.
            var regex = new Regex("^\\d+$");
            e.Handled = !regex.IsMatch(cob.Text + e.Text);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Zooming in adds 0.1 to the magnitude and keeps the sign: -1.0 becomes -1.1.
            vboxct.ScaleX = (Math.Abs(vboxct.ScaleX) + 0.1) * (vboxct.ScaleX > 0 ? 1 : -1);
            vboxct.ScaleY = (Math.Abs(vboxct.ScaleY) + 0.1) * (vboxct.ScaleY > 0 ? 1 : -1);
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Zooming out stops at a magnitude of 0.1.
            vboxct.ScaleX = Math.Max(0.1, Math.Abs(vboxct.ScaleX) - 0.1) * (vboxct.ScaleX > 0 ? 1 : -1);
            vboxct.ScaleY = Math.Max(0.1, Math.Abs(vboxct.ScaleY) - 0.1) * (vboxct.ScaleY > 0 ? 1 : -1);
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The checked state sets only the sign, so the zoom survives a flip, and the view
            // model gets the same flip flag.
            vboxct.ScaleY = Math.Abs(vboxct.ScaleY) * ((sender as ToggleButton).IsChecked == true ? -1 : 1);
            vm.FlipY = (sender as ToggleButton).IsChecked == true;
        }

        private void ToggleButton_Click_1(object sender, RoutedEventArgs e)
        {
            vboxct.ScaleX = Math.Abs(vboxct.ScaleX) * ((sender as ToggleButton).IsChecked == true ? -1 : 1);
            vm.FlipX = (sender as ToggleButton).IsChecked == true;
        }

    }
}
