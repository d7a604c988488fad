using GifClient.ViewModels;

namespace GifClient.Views
{
    /// <summary>
    /// ResultView.xaml 的交互逻辑
    /// </summary>
    public partial class ResultView
    {
        private bool started;

        /// <summary>
        /// Nothing else starts the view model's work: it runs once, when the dialog is first shown.
        /// </summary>
        public ResultView()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                if (started)
                    return;
                started = true;
                (DataContext as ResultViewModel)?.RunCmd.Execute();
            };
        }
    }
}
