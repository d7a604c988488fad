using GifClient.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;

namespace GifClient.Model
{
    /// <summary>
    /// 制作中的 GIF：画布、帧与图层
    /// </summary>
    public class GModel : BindableBase
    {
        /// <summary>
        /// Folder for the frame copies, %AppData%\GifAdvanced\project, created on first use.
        /// </summary>
        public static string ProjectPath { get; } = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GifAdvanced", "project")).FullName;

        private int initWidth;
        /// <summary>
        /// 第一帧适配预览区后的宽
        /// </summary>
        public int InitWidth { get => initWidth; set => SetProperty(ref initWidth, value); }

        private int initHeight;
        public int InitHeight { get => initHeight; set => SetProperty(ref initHeight, value); }

        private int cWidth;
        /// <summary>
        /// 画布宽
        /// </summary>
        public int CWidth { get => cWidth; set => SetProperty(ref cWidth, value); }

        private int cHeight;
        public int CHeight { get => cHeight; set => SetProperty(ref cHeight, value); }

        /// <summary>
        /// A value of 0 gives square corners.
        /// </summary>
        private int round;
        /// <summary>
        /// 圆角半径，0 为不圆角
        /// </summary>
        public int Round { get => round; set => SetProperty(ref round, value); }

        /// <summary>
        /// The canvas background starts white until it is set.
        /// </summary>
        private Color bgColor = Colors.White;
        public Color BgColor { get => bgColor; set => SetProperty(ref bgColor, value); }

        /// <summary>
        /// The collection is get-only, so bindings keep one instance; frames are changed in place.
        /// </summary>
        public ObservableCollection<GItem> Items { get; } = new ObservableCollection<GItem>();

        /// <summary>
        /// Layers likewise stay one collection for the model's lifetime.
        /// </summary>
        public ObservableCollection<GLayer> Layers { get; } = new ObservableCollection<GLayer>();
    }
}
