/*
 * Code-behind of ContactView: it only loads its XAML markup, with no logic of its own.
 */
using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// ContactView.xaml 的交互逻辑
    /// </summary>
    public partial class ContactView : UserControl
    {
        public ContactView()
        {
            InitializeComponent();
        }
    }
}
