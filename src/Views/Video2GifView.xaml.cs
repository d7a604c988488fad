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
	public class Video2GifView : UserControl, IComponentConnector
	{
		private object obj = new object();
		private readonly Video2GifViewModel vm;
		private double dpix;
		private double dpiy;

		internal Video2GifView root;

		internal Grid grid_data;

		internal Grid mgrid;

		internal ScrollViewer ssc;

		internal Border cbg;

		internal ScaleTransform vboxct;

		internal TranslateTransform vboxtt;

		internal Grid vbox;

		internal Grid vmedia;

		internal System.Windows.Controls.Image vcont;

		internal TextBlock pos;

		internal RangeSlider rangeSlider1;

		internal ImgRadioButton ttt;

		internal Grid ring;

		private bool _contentLoaded;

		public Video2GifView()
		{
			InitializeComponent();
			vm = (base.DataContext as Video2GifViewModel);
		}

		private void GenerateView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			vm.SetCWH(mgrid.ActualWidth, mgrid.ActualHeight);
		}

		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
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
				double num = (e.ExtentHeight - e.ViewportHeight) / 2.0;
				vboxtt.Y = 0.0 - (e.VerticalOffset - num);
			}
			if (e.HorizontalChange != 0.0)
			{
				double num2 = (e.ExtentWidth - e.ViewportWidth) / 2.0;
				vboxtt.X = 0.0 - (e.HorizontalOffset - num2);
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			vboxtt.X = 0.0;
			vboxtt.Y = 0.0;
			vboxct.ScaleX = 1.0;
			vboxct.ScaleY = 1.0;
			Task.Factory.StartNew(async delegate
			{
				await Task.Delay(100);
				Application.Current.Dispatcher.Invoke(delegate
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
				grid_data.Opacity = 0.01;
			}
			else
			{
				grid_data.Opacity = 1.0;
			}
		}

		private void Loaded1(object sender, RoutedEventArgs e)
		{
			(double, double) dpi = GetDpiFromVisual(this);
			vm.DpiX = dpi.Item1;
			vm.DpiY = dpi.Item2;
			dpix = vm.DpiX;
			dpiy = vm.DpiY;
		}

		public static (double, double) GetDpiFromVisual(Visual visual)
		{
			PresentationSource presentationSource = PresentationSource.FromVisual(visual);
			double DpiX = 96.0;
			double DpiY = 96.0;
			if (presentationSource?.CompositionTarget != null)
			{
				DpiX = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M11;
				DpiY = 96.0 * presentationSource.CompositionTarget.TransformToDevice.M22;
			}
			return (DpiX, DpiY);
		}

		/// <summary>
		/// InitializeComponent
		/// </summary>
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "5.0.17.0")]
		public void InitializeComponent()
		{
			if (!_contentLoaded)
			{
				_contentLoaded = true;
				Uri resourceLocator = new Uri("/GifAdvanced;V1.0.5.1;component/views/video2gifview.xaml", UriKind.Relative);
				Application.LoadComponent((object)this, resourceLocator);
			}
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "5.0.17.0")]
		internal Delegate _CreateDelegate(Type delegateType, string handler)
		{
			return Delegate.CreateDelegate(delegateType, this, handler);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "5.0.17.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
				case 1:
					root = (Video2GifView)target;
					root.Loaded += this.Loaded1;
					break;
				case 2:
					((UIElement)(Grid)target).IsVisibleChanged += this.Grid_IsVisibleChanged;
					break;
				case 3:
					this.grid_data = (Grid)target;
					break;
				case 4:
					mgrid = (Grid)target;
					mgrid.SizeChanged += this.GenerateView_SizeChanged;
					break;
				case 5:
					ssc = (ScrollViewer)target;
					ssc.ScrollChanged += this.ScrollViewer_ScrollChanged;
					break;
				case 6:
					cbg = (Border)target;
					break;
				case 7:
					vboxct = (ScaleTransform)target;
					break;
				case 8:
					vboxtt = (TranslateTransform)target;
					break;
				case 9:
					vbox = (Grid)target;
					break;
				case 10:
					vmedia = (Grid)target;
					break;
				case 11:
					vcont = (System.Windows.Controls.Image)target;
					break;
				case 12:
					pos = (TextBlock)target;
					break;
				case 13:
					rangeSlider1 = (RangeSlider)target;
					break;
				case 14:
					ttt = (ImgRadioButton)target;
					break;
				case 15:
					((ButtonBase)(Button)target).Click += this.Button_Click;
					break;
				case 16:
					ring = (Grid)target;
					break;
				default:
					_contentLoaded = true;
					break;
			}
		}
	}
}
