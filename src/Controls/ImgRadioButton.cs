/*
 * Builds the card look once in code. MakeTemplate puts a StackPanel of an Image and a
 * ContentPresenter inside a Border, and each instance takes that same template in its constructor.
 * The Image's source is template-bound to Img. A trigger on IsChecked sets the border's brush to
 * the ThemeBrush resource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GifClient.Controls
{
    /// <summary>
    /// A RadioButton drawn as a card: the picture Img above its text, framed in the accent colour
    /// (ThemeBrush) while checked.
    /// </summary>
    public class ImgRadioButton : RadioButton
    {
        /// <summary>
        /// A single template object is shared by all instances; the static initializer has built it
        /// before any constructor runs.
        /// </summary>
        static readonly ControlTemplate CardTemplate = MakeTemplate();

        public static readonly DependencyProperty ImgProperty = DependencyProperty.Register(nameof(Img), typeof(ImageSource), typeof(ImgRadioButton));

        public ImageSource Img
        {
            get => (ImageSource)GetValue(ImgProperty);
            set => SetValue(ImgProperty, value);
        }

        public ImgRadioButton()
        {
            // As a local value, this template outranks one set by a style.
            Template = CardTemplate;
        }

        static ControlTemplate MakeTemplate()
        {
            // The name "bd" is how the IsChecked trigger's setter finds this border.
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0xDD, 0xE0, 0xEA)));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.PaddingProperty, new Thickness(8, 6, 8, 6));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(Image.SourceProperty, new TemplateBindingExtension(ImgProperty));
            image.SetValue(HeightProperty, 48.0);
            // Inside a ControlTemplate a ContentPresenter shows the control's Content without an
            // explicit binding, so this is the button's text.
            var text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(MarginProperty, new Thickness(0, 6, 0, 0));
            panel.AppendChild(image);
            panel.AppendChild(text);
            border.AppendChild(panel);

            var template = new ControlTemplate(typeof(ImgRadioButton)) { VisualTree = border };
            var isChecked = new Trigger { Property = IsCheckedProperty, Value = true };
            // A dynamic resource is looked up at run time, so the frame follows ThemeBrush if that
            // resource is replaced.
            isChecked.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ThemeBrush"), "bd"));
            template.Triggers.Add(isChecked);
            return template;
        }
    }
}
