using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace GifClient.Model
{
    /// <summary>
    /// 生成 GIF 的参数（ImgUtil.Generate）
    /// </summary>
    public class GMOption
    {
        public Color BgColor { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// 输出尺寸与画布尺寸之比，图层坐标、大小、字号乘以它
        /// </summary>
        public float Zoom { get; set; } = 1;
        /// <summary>
        /// 圆形/圆角画布：外面透明
        /// </summary>
        public bool Round { get; set; }
        public List<GItem> Items { get; } = new List<GItem>();
        public List<GLayer> Layers { get; } = new List<GLayer>();

        /// <summary>
        /// Sets the output size from the canvas size in Width x Height: the ratio's shape (F11, Auto
        /// and Round keep it, D169 takes Height * 16 / 9 as width, D11 a square of the longer side,
        /// as the view models draw the canvas), scaled so its height is size. For 1280 the pixel
        /// size is kept, its longer side at most 1280. Zoom becomes output height over canvas height.
        /// Example: 400 x 300 with D169 and 450 gives 800 x 450, Zoom 1.5.
        /// </summary>
        public void SetOutputSize(WidthHeightRatio ratio, int size)
        {
            double w = Width;
            double h = Height;
            if (ratio == WidthHeightRatio.D169)
            {
                w = h * 16 / 9;
            }
            else if (ratio == WidthHeightRatio.D11)
            {
                w = h = Math.Max(w, h);
            }
            double scale = size == 1280 ? Math.Min(1, 1280 / Math.Max(w, h)) : size / h;
            Width = Convert.ToInt32(w * scale);
            Height = Convert.ToInt32(h * scale);
            Zoom = (float)(Height / h);
            Round = ratio == WidthHeightRatio.Round;
        }
    }
}
