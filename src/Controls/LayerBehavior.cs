/*
 * Selection and drag are carried by attached properties rather than a subclass, so any element in
 * a layer's item template can take part. Enabling hooks four mouse handlers. A press selects the
 * element's GLayer and stores the pointer in the private Start property. Each move adds the
 * pointer's step to the layer's X and Y, and releasing the button drops the capture. Losing the
 * capture clears Start, and that alone stops further moves, however the capture ended. Pointer
 * positions are taken relative to the ItemsControl found by Frame.
 */
using GifClient.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GifClient.Controls
{
    /// <summary>
    /// Put on the element that shows a GLayer over a tool's canvas: a click selects the layer
    /// (IsSelected, and SelectedLayer, bound two-way to the view model's SelectedLayer.Value) and
    /// a drag moves it (X, Y in the canvas' units). Enabled="True" turns it on.
    /// </summary>
    public static class LayerBehavior
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(LayerBehavior), new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

        public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

        public static readonly DependencyProperty SelectedLayerProperty =
            DependencyProperty.RegisterAttached("SelectedLayer", typeof(GLayer), typeof(LayerBehavior),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static GLayer GetSelectedLayer(DependencyObject d) => (GLayer)d.GetValue(SelectedLayerProperty);

        public static void SetSelectedLayer(DependencyObject d, GLayer value) => d.SetValue(SelectedLayerProperty, value);

        /// <summary>
        /// The pointer's last position during a drag, null at other times. It is kept per element,
        /// so each layer element tracks its own drag.
        /// </summary>
        private static readonly DependencyProperty StartProperty =
            DependencyProperty.RegisterAttached("Start", typeof(Point?), typeof(LayerBehavior));

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && e.NewValue is true)
            {
                // Each handler is removed before it is added, so setting Enabled to true again
                // never hooks it twice.
                element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
                element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
                element.MouseMove -= Element_MouseMove;
                element.MouseMove += Element_MouseMove;
                element.MouseLeftButtonUp -= Element_MouseLeftButtonUp;
                element.MouseLeftButtonUp += Element_MouseLeftButtonUp;
                // A drag also ends when the capture is lost (a dialog opens, the window loses focus).
                element.LostMouseCapture -= Element_LostMouseCapture;
                element.LostMouseCapture += Element_LostMouseCapture;
            }
        }

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var element = (FrameworkElement)sender;
            // A press on an element whose DataContext is not a GLayer is left unhandled.
            if (element.DataContext is not GLayer layer)
            {
                return;
            }
            var previous = GetSelectedLayer(element);
            // The layer selected before is cleared, so it no longer shows as selected beside the
            // new one.
            if (previous != null && previous != layer)
            {
                previous.IsSelected = false;
            }
            layer.IsSelected = true;
            // SetCurrentValue keeps the two-way binding in place and passes the layer on to the
            // bound view model.
            element.SetCurrentValue(SelectedLayerProperty, layer);
            element.SetValue(StartProperty, e.GetPosition(Frame(element)));
            element.CaptureMouse();
            e.Handled = true;
        }

        private static void Element_MouseMove(object sender, MouseEventArgs e)
        {
            var element = (FrameworkElement)sender;
            if (element.GetValue(StartProperty) is not Point start || element.DataContext is not GLayer layer)
            {
                return;
            }
            var now = e.GetPosition(Frame(element));
            // Example: Start at (100, 50) and the pointer at (110, 55) add 10 to X and 5 to Y.
            // Start then becomes (110, 55), so each move adds only the step since the last one.
            layer.X += now.X - start.X;
            layer.Y += now.Y - start.Y;
            element.SetValue(StartProperty, now);
        }

        /// <summary>
        /// The ItemsControl that shows the layers: it stays put while a layer moves, in the canvas' units.
        /// </summary>
        private static IInputElement Frame(DependencyObject d)
        {
            while (d != null && d is not ItemsControl)
            {
                d = VisualTreeHelper.GetParent(d);
            }
            return d as IInputElement;
        }

        private static void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ((FrameworkElement)sender).ReleaseMouseCapture();
        }

        private static void Element_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ((FrameworkElement)sender).ClearValue(StartProperty);
        }
    }
}
