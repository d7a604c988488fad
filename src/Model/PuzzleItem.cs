/*
 * Holds one puzzle template: its layout code and up to nine cell slots, Item0 to Item8, each set
 * through SetProperty so a listener on PropertyChanged sees a slot being replaced. PuzzleModel
 * fills the first N slots of a template with N cells and leaves the rest null. PuzzleView reads
 * the slots in order and keeps as many as PzLayoutPanel.CellRects returns for LayoutType.
 */
using GifClient.Controls;
using GifClient.ViewModels;

namespace GifClient.Model
{
    /// <summary>
    /// 拼图模板：布局编号与各格（未用的格为 null）
    /// </summary>
    public class PuzzleItem : BindableBase
    {
        /// <summary>
        /// Two digits, "00" to "13" as PuzzleModel sets it.
        /// </summary>
        private string layoutType;
        public string LayoutType { get => layoutType; set => SetProperty(ref layoutType, value); }

        private PzLayItem item0;
        public PzLayItem Item0 { get => item0; set => SetProperty(ref item0, value); }

        private PzLayItem item1;
        public PzLayItem Item1 { get => item1; set => SetProperty(ref item1, value); }

        private PzLayItem item2;
        public PzLayItem Item2 { get => item2; set => SetProperty(ref item2, value); }

        private PzLayItem item3;
        public PzLayItem Item3 { get => item3; set => SetProperty(ref item3, value); }

        private PzLayItem item4;
        public PzLayItem Item4 { get => item4; set => SetProperty(ref item4, value); }

        private PzLayItem item5;
        public PzLayItem Item5 { get => item5; set => SetProperty(ref item5, value); }

        private PzLayItem item6;
        public PzLayItem Item6 { get => item6; set => SetProperty(ref item6, value); }

        private PzLayItem item7;
        public PzLayItem Item7 { get => item7; set => SetProperty(ref item7, value); }

        private PzLayItem item8;
        public PzLayItem Item8 { get => item8; set => SetProperty(ref item8, value); }
    }
}
