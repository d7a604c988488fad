using System;
using System.Windows;
using System.Windows.Controls;

namespace GifClient.Controls
{
    /// <summary>
    /// The editor's timeline trim control: a range from StartTime to EndTime in milliseconds.
    /// </summary>
    public class CropControl : Control
    {
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register(nameof(StartTime), typeof(double), typeof(CropControl),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double StartTime
        {
            get => (double)GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register(nameof(EndTime), typeof(double), typeof(CropControl),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double EndTime
        {
            get => (double)GetValue(EndTimeProperty);
            set => SetValue(EndTimeProperty, value);
        }

        public static readonly RoutedEvent CropChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(CropChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CropControl));

        public event RoutedEventHandler CropChanged
        {
            add => AddHandler(CropChangedEvent, value);
            remove => RemoveHandler(CropChangedEvent, value);
        }
    }
}
