/*
 * Shows the cells of the template selected in PuzzleViewModel and hands drag-and-drop on to the
 * view model. The constructor takes the view model from the DataContext that the XAML sets. It
 * then redraws the cells when SelectedItem changes, or when any property of the selected template
 * changes, such as one of its slots being replaced.
 */
using GifClient.Controls;
using GifClient.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// PuzzleView.xaml 的交互逻辑
    /// </summary>
    public partial class PuzzleView : UserControl
    {
        private readonly PuzzleViewModel vm;

        public PuzzleView()
        {
            InitializeComponent();

            // DataContext must hold a PuzzleViewModel once InitializeComponent returns; otherwise
            // the constructor throws.
            vm = (PuzzleViewModel)DataContext;
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PuzzleViewModel.SelectedItem))
                {
                    ShowCells();
                }
            };
            // Only templates already in Pm.Items at this point get a handler.
            foreach (var item in vm.Pm.Items)
            {
                item.PropertyChanged += (s, e) =>
                {
                    // Templates that are not selected are not on the canvas, so their changes are
                    // ignored.
                    if (s == vm.SelectedItem)
                    {
                        ShowCells();
                    }
                };
            }
            ShowCells();
        }

        /// <summary>
        /// Puts the selected template's cells on the canvas, afresh: templates share cell controls,
        /// and a control can lie in one place only.
        /// </summary>
        private void ShowCells()
        {
            var item = vm.SelectedItem;
            // Only the count is used, so zero sizes suffice; a 4-cell template keeps Item0 to
            // Item3 and never reaches the null slots.
            int count = PzLayoutPanel.CellRects(item.LayoutType, 0, 0, 0).Length;
            cells.Children.Clear();
            foreach (var cell in new[] { item.Item0, item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, item.Item7, item.Item8 }.Take(count))
            {
                cells.Children.Add(cell);
            }
        }

        private void Root_DragEnter(object sender, DragEventArgs e)
        {
            vm.DragEnterCmd.Execute(e);
        }

        private async void Root_Drop(object sender, DragEventArgs e)
        {
            await vm.DropUploadAsync(e);
        }
    }
}
