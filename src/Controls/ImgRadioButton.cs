using System.Windows.Controls;

namespace GifClient.Controls
{
    /// <summary>
    /// A RadioButton that shows a picture with its text (issue 7).
    /// </summary>
    public class ImgRadioButton : RadioButton
    {
    }
}
