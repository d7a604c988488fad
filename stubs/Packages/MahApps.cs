// Stand-in for the MahApps.Metro package's dialogs: DialogCoordinator shows a dialog centred over the main
// window's content (a Grid) on a dimmed layer until it is hidden; ShowMessageAsync shows a one-button message.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle { Affirmative, AffirmativeAndNegative }

    public enum MessageDialogResult { Canceled, Negative, Affirmative }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; }
    }

    public interface IDialogCoordinator
    {
        Task ShowMetroDialogAsync(object context, BaseMetroDialog dialog, MetroDialogSettings settings = null);

        Task HideMetroDialogAsync(object context, BaseMetroDialog dialog, MetroDialogSettings settings = null);

        Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null);
    }

    public class BaseMetroDialog : ContentControl
    {
        public static readonly DependencyProperty DialogContentMarginProperty = DependencyProperty.Register(
            nameof(DialogContentMargin), typeof(GridLength), typeof(BaseMetroDialog),
            new PropertyMetadata(new GridLength(0), (d, e) => ((BaseMetroDialog)d).Padding = new Thickness(((GridLength)e.NewValue).Value, 0, ((GridLength)e.NewValue).Value, 0)));

        internal TaskCompletionSource<bool> Closed;

        public BaseMetroDialog()
        {
            // Background fills the dialog; DialogContentMargin (as Padding) is the space left and right of the content.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
            border.AppendChild(presenter);
            Template = new ControlTemplate(typeof(BaseMetroDialog)) { VisualTree = border };
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
        }

        public GridLength DialogContentMargin
        {
            get => (GridLength)GetValue(DialogContentMarginProperty);
            set => SetValue(DialogContentMarginProperty, value);
        }

        /// <summary>Completes when the dialog shown last is hidden (at once when it is not shown).</summary>
        public Task WaitUntilUnloadedAsync() => Closed?.Task ?? Task.CompletedTask;
    }

    public class CustomDialog : BaseMetroDialog
    {
    }

    public class DialogCoordinator : IDialogCoordinator
    {
        public static readonly IDialogCoordinator Instance = new DialogCoordinator();

        /// <summary>
        /// The context argument is ignored here and the dialog always goes over the main window.
        /// MahApps instead finds the window registered for that context through
        /// DialogParticipation.
        /// </summary>
        public Task ShowMetroDialogAsync(object context, BaseMetroDialog dialog, MetroDialogSettings settings = null)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Remove(dialog);
                var layer = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
                layer.Children.Add(dialog);
                Host().Children.Add(layer);
                dialog.Closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }).Task;
        }

        public Task HideMetroDialogAsync(object context, BaseMetroDialog dialog, MetroDialogSettings settings = null)
        {
            return Application.Current.Dispatcher.InvokeAsync(() => Remove(dialog)).Task;
        }

        public Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var button = new Button
                {
                    Content = settings?.AffirmativeButtonText ?? "OK",
                    MinWidth = 80,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(0, 20, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                var panel = new StackPanel { Margin = new Thickness(0, 20, 0, 20) };
                panel.Children.Add(new TextBlock { Text = title, FontSize = 20 });
                panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
                panel.Children.Add(button);
                var dialog = new CustomDialog { Content = panel, Background = Brushes.White, MinWidth = 360, DialogContentMargin = new GridLength(24) };
                button.Click += (s, e) => Remove(dialog);
                await ShowMetroDialogAsync(context, dialog);
                button.Focus();
                await dialog.WaitUntilUnloadedAsync();
                // The style argument is ignored: this stub always shows one button and gives
                // Affirmative. MahApps shows a second, negative button for AffirmativeAndNegative
                // and can give Negative.
                return MessageDialogResult.Affirmative;
            }).Task.Unwrap();
        }

        /// <summary>
        /// The main window's content is a Grid and the dialog layers go above what it holds, so the window's
        /// views are never moved (moving them would unload and load them again).
        /// </summary>
        static Grid Host() => (Grid)Application.Current.MainWindow.Content;

        static void Remove(BaseMetroDialog dialog)
        {
            if (dialog.Parent is Grid layer && layer.Parent is Panel host)
            {
                layer.Children.Remove(dialog);
                host.Children.Remove(layer);
            }
            dialog.Closed?.TrySetResult(true);
        }
    }
}
