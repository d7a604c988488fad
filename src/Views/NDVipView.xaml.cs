/*
 * Code-behind of NDVipView: it only loads its XAML markup, with no logic.
 */
using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// NDVipView.xaml 的交互逻辑
    /// </summary>
    public partial class NDVipView : UserControl
    {
        public NDVipView()
        {
            InitializeComponent();
        }
    }
}
