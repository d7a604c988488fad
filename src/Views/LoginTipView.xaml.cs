/*
 * Code-behind for a WPF user control whose content is defined in XAML.
 */
namespace GifClient.Views {
    public partial class LoginTipView : System.Windows.Controls.UserControl {
        public LoginTipView() {
            // Builds the control's content from its XAML markup.
            InitializeComponent();
        }
    }
}
