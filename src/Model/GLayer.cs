using GifClient.ViewModels;
using System;
using System.Windows;
using System.Windows.Media;

namespace GifClient.Model
{
    /// <summary>
    /// 文字或图片图层
    /// </summary>
    public class GLayer : BindableBase, ICloneable
    {
        private string id;
        public string Id { get => id; set => SetProperty(ref id, value); }

        private string text;
        public string Text { get => text; set => SetProperty(ref text, value); }

        private string logo;
        /// <summary>
        /// 图片图层的文件
        /// </summary>
        public string Logo { get => logo; set => SetProperty(ref logo, value); }

        private bool isImg;
        public bool IsImg { get => isImg; set => SetProperty(ref isImg, value); }

        private bool isSelected;
        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }

        private FontFamily fontFamily;
        public FontFamily FontFamily { get => fontFamily; set => SetProperty(ref fontFamily, value); }

        private double fontSize;
        public double FontSize { get => fontSize; set => SetProperty(ref fontSize, value); }

        private FontWeight fontWeight;
        public FontWeight FontWeight { get => fontWeight; set => SetProperty(ref fontWeight, value); }

        private Color color;
        public Color Color { get => color; set => SetProperty(ref color, value); }

        /// <summary>
        /// Position, size and angle are doubles here, unlike the integer frame geometry in GItem.
        /// </summary>
        private double x;
        public double X { get => x; set => SetProperty(ref x, value); }

        private double y;
        public double Y { get => y; set => SetProperty(ref y, value); }

        private double w;
        public double W { get => w; set => SetProperty(ref w, value); }

        private double h;
        public double H { get => h; set => SetProperty(ref h, value); }

        private double angle;
        /// <summary>
        /// 旋转角度（度）
        /// </summary>
        public double Angle { get => angle; set => SetProperty(ref angle, value); }

        private Effects effects;
        public Effects Effects { get => effects; set => SetProperty(ref effects, value); }

        private int zIndex;
        /// <summary>
        /// This is the layer's stacking order among the layers.
        /// </summary>
        public int ZIndex { get => zIndex; set => SetProperty(ref zIndex, value); }

        /// <summary>
        /// A new layer with the same values; the copy does not share the original's
        /// PropertyChanged subscribers.
        /// </summary>
        public object Clone()
        {
            // FontFamily is a reference type, so both layers hold the same object.
            return new GLayer
            {
                Id = Id,
                Text = Text,
                Logo = Logo,
                IsImg = IsImg,
                IsSelected = IsSelected,
                FontFamily = FontFamily,
                FontSize = FontSize,
                FontWeight = FontWeight,
                Color = Color,
                X = X,
                Y = Y,
                W = W,
                H = H,
                Angle = Angle,
                Effects = Effects,
                ZIndex = ZIndex
            };
        }
    }
}
