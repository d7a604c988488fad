/*
 * Builds the fourteen puzzle templates once, in the constructor, and holds the canvas size, which
 * starts at 450 x 450. The constructor walks CellCounts in order, so template i gets LayoutType i
 * in two digits and fresh cells in its first CellCounts[i] slots, leaving the others null.
 */
using GifClient.Controls;
using GifClient.ViewModels;
using System.Collections.ObjectModel;

namespace GifClient.Model
{
    /// <summary>
    /// 拼图：模板列表与画布尺寸
    /// </summary>
    public class PuzzleModel : BindableBase
    {
        /// <summary>
        /// Cells of templates "00" to "13", as PzUtil.DecodeLayout lays them out.
        /// </summary>
        private static readonly int[] CellCounts = { 2, 2, 3, 3, 3, 3, 4, 3, 3, 4, 4, 4, 6, 9 };

        public PuzzleModel()
        {
            // Example: i = 6 reads n = 4, so the template is "06" with Item0 to Item3 created and
            // Item4 to Item8 left null.
            for (int i = 0; i < CellCounts.Length; i++)
            {
                var item = new PuzzleItem { LayoutType = i.ToString("00") };
                int n = CellCounts[i];
                // Every count in CellCounts is at least 2, so the first two slots need no check.
                item.Item0 = new PzLayItem();
                item.Item1 = new PzLayItem();
                if (n > 2) item.Item2 = new PzLayItem();
                if (n > 3) item.Item3 = new PzLayItem();
                if (n > 4) item.Item4 = new PzLayItem();
                if (n > 5) item.Item5 = new PzLayItem();
                if (n > 6) item.Item6 = new PzLayItem();
                if (n > 7) item.Item7 = new PzLayItem();
                if (n > 8) item.Item8 = new PzLayItem();
                Items.Add(item);
            }
        }

        /// <summary>
        /// Filled only by the constructor, in CellCounts order, so a template's index in Items
        /// equals its number.
        /// </summary>
        public ObservableCollection<PuzzleItem> Items { get; } = new ObservableCollection<PuzzleItem>();

        private int cWidth = 450;
        /// <summary>
        /// 画布宽
        /// </summary>
        public int CWidth { get => cWidth; set => SetProperty(ref cWidth, value); }

        private int cHeight = 450;
        public int CHeight { get => cHeight; set => SetProperty(ref cHeight, value); }

        private int initWidth = 450;
        public int InitWidth { get => initWidth; set => SetProperty(ref initWidth, value); }

        private int initHeight = 450;
        public int InitHeight { get => initHeight; set => SetProperty(ref initHeight, value); }
    }
}
