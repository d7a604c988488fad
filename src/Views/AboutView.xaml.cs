using System.Windows.Controls;

namespace GifClient.Views
{
    /// <summary>
    /// AboutView.xaml 的交互逻辑
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            // The settings folder that the link opens is made here, as a new profile has none yet.
            System.IO.Directory.CreateDirectory(Util.Config.Dir);
            InitializeComponent();
        }
    }
}
