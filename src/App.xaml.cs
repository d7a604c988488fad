using GifClient.ViewModels;
using GifClient.Views;
using MahApps.Metro.Controls.Dialogs;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Windows;

namespace GifClient
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The main window's view model; the tools open sign-in and membership through it.
        /// </summary>
        public static MainViewModel AppVm { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var regionManager = new RegionManager();
            IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;

            // The tool views marked with AutoWireViewModel get their view model from here, each
            // built with the dialog coordinator.
            ViewModelLocationProvider.SetDefaultViewModelFactory(type => Activator.CreateInstance(type, dialogCoordinator));

            regionManager.RegisterForNavigation("GenerateView", () => new GenerateView());
            regionManager.RegisterForNavigation("Video2GifView", () => new Video2GifView());
            regionManager.RegisterForNavigation("PuzzleView", () => new PuzzleView());
            regionManager.RegisterForNavigation("EditorView", () => new EditorView());
            regionManager.RegisterForNavigation("CropView", () => new CropView());
            regionManager.RegisterForNavigation("CompressionView", () => new CompressionView());

            AppVm = new MainViewModel(regionManager, dialogCoordinator);
            var window = new MainWindow { DataContext = AppVm };
            MainWindow = window;
            window.Show();
            AppVm.NavigateCommand.Execute("hc");
        }
    }
}
