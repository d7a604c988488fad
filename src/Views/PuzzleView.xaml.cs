using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// PuzzleView.xaml 的交互逻辑
    /// </summary>
    public partial class PuzzleView : UserControl
    {
        public PuzzleView()
        {
            InitializeComponent();
        }
    }
}
