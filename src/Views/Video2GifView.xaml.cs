/*
 * Code-behind for the video-to-GIF view. It passes grid size, drag-and-drop events and screen DPI
 * to its view model, and keeps a zoomable preview box centred by linking scroll offsets to its
 * translate transform.
 */
namespace GifClient.Views
{
	using Controls;
	using ViewModels;
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Markup;
	using System.Windows.Media;
	using System.Windows.Threading;

	/// <summary>
	/// Video2GifView.xaml 的交互逻辑
	/// </summary>
	public partial class Video2GifView : UserControl
	{
		private object obj = new object();
		private readonly Video2GifViewModel vm;
		private double dpix;
		private double dpiy;

		public Video2GifView()
		{
			InitializeComponent();
			// The view model is taken from DataContext, so it must already be set once
			// InitializeComponent returns.
			vm = DataContext as Video2GifViewModel;
		}

		private void GenerateView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			vm.SetCWH(mgrid.ActualWidth, mgrid.ActualHeight);
		}

		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// If the content did not grow, a preview at scale 1 has its offset cleared. If it
			// grew, both scrollbars are re-centred.
			if (e.ExtentWidthChange <= 0.0 && e.ExtentHeightChange <= 0.0)
			{
				if (vboxct.ScaleX == 1.0)
				{
					vboxtt.X = 0.0;
					vboxtt.Y = 0.0;
				}
			}
			else
			{
				if (e.ExtentHeight > e.ViewportHeight)
				{
					ssc.ScrollToVerticalOffset((e.ExtentHeight - e.ViewportHeight) / 2.0);
				}
				if (e.ExtentWidth > e.ViewportWidth)
				{
					ssc.ScrollToHorizontalOffset((e.ExtentWidth - e.ViewportWidth) / 2.0);
				}
			}
			if (e.VerticalChange != 0.0)
			{
				// The translation mirrors how far the scroll moved from centre. Example: extent
				// 1000, viewport 600, so middle is 200. An offset of 250 gives Y = -50.
				double middle = (e.ExtentHeight - e.ViewportHeight) / 2.0;
				vboxtt.Y = -(e.VerticalOffset - middle);
			}
			if (e.HorizontalChange != 0.0)
			{
				double middle = (e.ExtentWidth - e.ViewportWidth) / 2.0;
				vboxtt.X = -(e.HorizontalOffset - middle);
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			vboxtt.X = 0.0;
			vboxtt.Y = 0.0;
			vboxct.ScaleX = 1.0;
			vboxct.ScaleY = 1.0;
			// The reset runs again 100 ms later on the UI thread. Wait returns at the first await,
			// so the click does not block.
			Task.Factory.StartNew(async () =>
			{
				await Task.Delay(100);
				Application.Current.Dispatcher.Invoke(() =>
				{
					vboxtt.X = 0.0;
					vboxtt.Y = 0.0;
					vboxct.ScaleX = 1.0;
					vboxct.ScaleY = 1.0;
				});
			}).Wait();
		}

		private void Grid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				// While the grid is visible, grid_data is kept almost transparent at 0.01 but is
				// not hidden.
				grid_data.Opacity = 0.01;
			}
			else
			{
				grid_data.Opacity = 1.0;
			}
		}

		private void Border_DragEnter(object sender, DragEventArgs e)
		{
			vm.DragEnterCmd.Execute(e);
		}

		private async void Border_Drop(object sender, DragEventArgs e)
		{
			await vm.DropUploadAsync(e);
		}

		private void Loaded1(object sender, RoutedEventArgs e)
		{
			(vm.DpiX, vm.DpiY) = GetDpiFromVisual(this);
			dpix = vm.DpiX;
			dpiy = vm.DpiY;
		}

		public static (double, double) GetDpiFromVisual(Visual visual)
		{
			PresentationSource presentationSource = PresentationSource.FromVisual(visual);
			double dpiX = 96.0;
			double dpiY = 96.0;
			// DPI is 96 times the device scale. Example: M11 = 1.5 gives 144. Without a
			// presentation source it falls back to 96.
			if (presentationSource?.CompositionTarget != null)
			{
				dpiX = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11;
				dpiY = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M22;
			}
			return (dpiX, dpiY);
		}
	}
}
