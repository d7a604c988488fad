using System.Windows;
using System.Windows.Controls;

namespace GifClient.Ext
{
    public static class ViewboxExt
    {
        /// <summary>
        /// The scale at which the Viewbox now draws its child: the child's bounds in the Viewbox over its own size;
        /// 0 while there is no child or it has no size yet.
        /// </summary>
        public static double GetScaleFactor(this Viewbox viewbox)
        {
            if (!(viewbox.Child is UIElement child) || child.RenderSize.Width == 0)
                return 0;
            return child.TransformToAncestor(viewbox).TransformBounds(new Rect(child.RenderSize)).Width / child.RenderSize.Width;
        }
    }
}
