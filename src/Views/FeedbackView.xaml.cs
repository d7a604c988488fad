/*
 * Shows the feedback view, loading only its XAML.
 */
namespace GifClient.Views
{
    /// <summary>
    /// FeedbackView.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackView 
    {
        public FeedbackView()
        {
            InitializeComponent();
        }
    }
}
