using GifClient.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// GenerateView.xaml 的交互逻辑
    /// </summary>
    public partial class GenerateView : UserControl
    {
        private GenerateViewModel vm;

        public GenerateView()
        {
            InitializeComponent();

            vm = DataContext as GenerateViewModel;
        }

        private void mgrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The preview area's size fits the canvas; it is passed on at every change.
            vm.SetCWH(mgrid.ActualWidth, mgrid.ActualHeight);
        }

        private void Grid_DragEnter(object sender, DragEventArgs e)
        {
            vm.DragEnterCmd.Execute(e);
        }

        private async void Grid_Drop(object sender, DragEventArgs e)
        {
            await vm.DropUploadAsync(e);
        }
    }
}
