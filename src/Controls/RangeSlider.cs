using System.Windows.Controls;

namespace GifClient.Controls
{
    /// <summary>
    /// A slider with a lower and an upper thumb (issue 7).
    /// </summary>
    public class RangeSlider : Control
    {
    }
}
