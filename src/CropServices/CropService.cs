using System;
using System.Windows;
using System.Windows.Documents;

namespace GifClient.CropServices
{
    /// <summary>
    /// The crop area drawn over an element (issue 8).
    /// </summary>
    public class CropService
    {
        public CropService(FrameworkElement element, Action<Rect> changed)
        {
            throw new NotImplementedException("issue 8");
        }

        public Adorner Adorner { get; }

        public void InitArea(Rect rect) => throw new NotImplementedException("issue 8");

        public void SetRatio(int w, int h) => throw new NotImplementedException("issue 8");

        public CropArea GetCroppedArea() => throw new NotImplementedException("issue 8");

        public void Clear() => throw new NotImplementedException("issue 8");
    }

    public class CropArea
    {
        public Rect CroppedRectAbsolute { get; set; }
    }
}
