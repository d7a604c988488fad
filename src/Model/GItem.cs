using GifClient.ViewModels;
using System;

namespace GifClient.Model
{
    /// <summary>
    /// 一帧图片
    /// </summary>
    public class GItem : BindableBase, ICloneable
    {
        private string fileName;
        public string FileName { get => fileName; set => SetProperty(ref fileName, value); }

        private int ow;
        /// <summary>
        /// 原始宽
        /// </summary>
        public int OW { get => ow; set => SetProperty(ref ow, value); }

        private int oh;
        /// <summary>
        /// 原始高
        /// </summary>
        public int OH { get => oh; set => SetProperty(ref oh, value); }

        private int w;
        public int W { get => w; set => SetProperty(ref w, value); }

        private int h;
        public int H { get => h; set => SetProperty(ref h, value); }

        private int x;
        public int X { get => x; set => SetProperty(ref x, value); }

        private int y;
        public int Y { get => y; set => SetProperty(ref y, value); }

        private double delay;
        /// <summary>
        /// 帧延时（图片转GIF 为秒，编辑器为毫秒）
        /// </summary>
        public double Delay { get => delay; set => SetProperty(ref delay, value); }

        private int startTime;
        public int StartTime { get => startTime; set => SetProperty(ref startTime, value); }

        private int endTime;
        public int EndTime { get => endTime; set => SetProperty(ref endTime, value); }

        private float angle;
        public float Angle { get => angle; set => SetProperty(ref angle, value); }

        private bool flipX;
        public bool FlipX { get => flipX; set => SetProperty(ref flipX, value); }

        private bool flipY;
        public bool FlipY { get => flipY; set => SetProperty(ref flipY, value); }

        /// <summary>
        /// Fits OW x OH into w x h keeping the ratio, centred.
        /// </summary>
        public void ZoomAuto(int w, int h)
        {
            // The smaller ratio fits both sides. For example, 800x600 into 400x400 gives scale
            // 0.5, W 400, H 300, X 0, Y 50.
            double scale = Math.Min((double)w / OW, (double)h / OH);
            // The cast truncates, so W and H never exceed w and h.
            W = (int)(OW * scale);
            H = (int)(OH * scale);
            // Integer division puts the odd pixel of the margin on the right or bottom.
            X = (w - W) / 2;
            Y = (h - H) / 2;
        }

        /// <summary>
        /// This raises PropertyChanged by name for outside code, without the value changing.
        /// </summary>
        public void RaiseProperty(string name)
        {
            RaisePropertyChanged(name);
        }

        /// <summary>
        /// A new item with the same values; the copy does not share the original's
        /// PropertyChanged subscribers.
        /// </summary>
        public object Clone()
        {
            // Every field is a value type or a string, so the copy shares no mutable state with
            // the original.
            return new GItem
            {
                FileName = FileName,
                OW = OW,
                OH = OH,
                W = W,
                H = H,
                X = X,
                Y = Y,
                Delay = Delay,
                StartTime = StartTime,
                EndTime = EndTime,
                Angle = Angle,
                FlipX = FlipX,
                FlipY = FlipY
            };
        }
    }
}
