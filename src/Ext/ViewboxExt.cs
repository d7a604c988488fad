using System;
using System.Windows.Controls;

namespace GifClient.Ext
{
    public static class ViewboxExt
    {
        /// <summary>
        /// The scale at which the Viewbox draws its child (issue 8).
        /// </summary>
        public static double GetScaleFactor(this Viewbox viewbox) => throw new NotImplementedException("issue 8");
    }
}
