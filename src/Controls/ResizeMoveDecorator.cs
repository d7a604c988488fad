/*
 * Keeps a crop rectangle as an adorner over DecoratorControl, so the control itself mostly relays
 * values. The adorner is built in Init when the control loads and removed when it unloads. A
 * rectangle set while no adorner layer is available waits in pendingRectangle until Loaded. Zoom
 * is passed on to the adorner, and the adorner's CropChanged is raised again as a bubbling routed
 * event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GifClient.Controls {
	public class ResizeMoveDecorator : Control {
		public double Zoom {
			get => (double)GetValue(ZoomProperty);
			set => SetValue(ZoomProperty, value);
		}
		public FrameworkElement DecoratorControl {
			get => (FrameworkElement)GetValue(DecoratorControlProperty);
			set => SetValue(DecoratorControlProperty, value);
		}

		public static readonly DependencyProperty ZoomProperty =
			DependencyProperty.Register("Zoom", typeof(double), typeof(ResizeMoveDecorator), new FrameworkPropertyMetadata(1.0, Zoom_Changed));


		public static readonly DependencyProperty DecoratorControlProperty =
			DependencyProperty.Register("DecoratorControl", typeof(FrameworkElement), typeof(ResizeMoveDecorator));

		public static readonly RoutedEvent CropChangedEvent =
			EventManager.RegisterRoutedEvent("CropChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResizeMoveDecorator));
		public event RoutedEventHandler CropChanged {
			add => AddHandler(CropChangedEvent, value);
			remove => RemoveHandler(CropChangedEvent, value);
		}

		private ResizMoveAdorner adorner;
		// A rectangle set before the control has an adorner layer, applied when it is loaded.
		private Rect? pendingRectangle;
		/// <summary>
		/// With no adorner, reading the adorner throws, and the catch returns Rect.Empty instead.
		/// </summary>
		public Rect ClippingRectangle {
			get {
				try {
					return adorner.ClippingRectangle;
				}
				catch {
					return Rect.Empty;
				}
			}
			set {
				try {
					// Setting the rectangle before Loaded builds the adorner first. Without an
					// adorner layer that fails, and the value waits for Loaded.
					if (adorner == null)
						Init();
					adorner.ClippingRectangle = value;
				}
				catch {
					pendingRectangle = value;
				}
			}
		}
		public ResizeMoveDecorator() {
			Unloaded += ResizeMoveDecorator_Unloaded;
			Loaded += ResizeMoveDecorator_Loaded;
		}

		private void ResizeMoveDecorator_Loaded(object sender, RoutedEventArgs e) {
			Init();
			if (pendingRectangle is Rect rect) {
				adorner.ClippingRectangle = rect;
				pendingRectangle = null;
			}
		}
		public void HideAdorner() {
			if (adorner != null)
				adorner.Visibility = Visibility.Hidden;
		}
		public void ShowAdorner() {
			if (adorner != null)
				adorner.Visibility = Visibility.Visible;
		}
		private void Init() {
			var layer = AdornerLayer.GetAdornerLayer(this);
			if (adorner != null)
				layer.Remove(adorner);
			// The starting rectangle is inset by 20% on each side and covers 60% of the size; for
			// a 500×300 control that is (100, 60, 300, 180).
			var r = new Rect(DecoratorControl.ActualWidth * 0.2, DecoratorControl.ActualHeight * 0.2, DecoratorControl.ActualWidth * 0.6, DecoratorControl.ActualHeight * 0.6);
			adorner = new ResizMoveAdorner(DecoratorControl, r);
			// Zoom_Changed skips a missing adorner, so Zoom values set before Init are applied
			// here.
			adorner.SetZoom(Zoom);
			layer.Add(adorner);
			// The adorner starts collapsed and stays unseen until ShowAdorner is called.
			adorner.Visibility = Visibility.Collapsed;

			adorner.CropChanged += (e, s) => {
				RaiseEvent(new RoutedEventArgs(CropChangedEvent, this));
			};
		}
		private void ResizeMoveDecorator_Unloaded(object sender, RoutedEventArgs e) {
			if (adorner != null) {
				var layer = AdornerLayer.GetAdornerLayer(this);
				if (layer != null)
					layer.Remove(adorner);
				// Clearing the field lets the next Loaded build a fresh adorner.
				adorner = null;
			}
		}
		private static void ShowDecoratorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var _ = (ResizeMoveDecorator)d;
			if ((bool)e.NewValue)
				_.ShowAdorner();
			else
				_.HideAdorner();
		}
		private static void Zoom_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((ResizeMoveDecorator)d).adorner?.SetZoom((double)e.NewValue);
		}
		/// <summary>
		/// Needs a live adorner, so call this only between Loaded and Unloaded.
		/// </summary>
		public System.Windows.Int32Rect GetRectUnitsToPx() {
			return adorner.GetRectUnitsToPx();
		}
	}
}
