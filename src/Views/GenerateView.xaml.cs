using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// GenerateView.xaml 的交互逻辑
    /// </summary>
    public partial class GenerateView : UserControl
    {
        public GenerateView()
        {
            InitializeComponent();
        }
    }
}
