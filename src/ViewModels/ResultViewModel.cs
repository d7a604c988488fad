/*
 * Backs a progress dialog that runs a supplied action off the UI thread, then swaps the loading
 * view for a finished view. Callers set RunAction, FileName, Outdir and CloseAction before RunCmd
 * fires. Every exit sets DialogResult, and its subscription then cancels the shared token and
 * calls CloseAction, so the commands never close the window themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GifClient.Util;
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace GifClient.ViewModels
{
    public class ResultViewModel : ViewModelBase
    {
        /// <summary>
        /// Cancelling this only keeps a not-yet-started RunAction task from starting; a RunAction
        /// that is already running is not interrupted.
        /// </summary>
        private readonly CancellationTokenSource tokenSource;
        private bool? dialogResult;

        public Action CloseAction { get; set; }

        public bool? DialogResult
        {
            get { return dialogResult; }
            set => SetProperty(ref dialogResult, value);
        }

        /// <summary>
        /// Defaults to Visibility.Visible, the enum's zero value, so the loading view shows from
        /// the start while OkUI stays hidden.
        /// </summary>
        private Visibility loadingUI;

      

        public Visibility LoadingUI
        {
            get { return loadingUI; }
            set
            {
                SetProperty(ref loadingUI, value);
            }
        }

        private Visibility okUI = Visibility.Hidden;

        public Visibility OkUI
        {
            get { return okUI; }
            set
            {
                SetProperty(ref okUI, value);
            }
        }

        public Action RunAction { get; set; }
        public string FileName { get; set; }
        public string Outdir { get; set; }

        public ResultViewModel()
        {
            tokenSource = new ();
            // The initial null push is ignored, and the first true or false closes the dialog.
            // SetProperty raises no change when the same value is set again, so repeating a value
            // does not close twice.
            this.ObserveProperty(o => o.DialogResult, isPushCurrentValueAtFirst: true)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        tokenSource.Cancel();
                        CloseAction.Invoke();
                    }
                }).AddTo(Disposables);
        }

        public AsyncReactiveCommand RunCmd => new AsyncReactiveCommand().WithSubscribe(RunAsync).AddTo(Disposables);

        private async Task RunAsync()
        {
            // RunAction runs on a worker thread so the dialog stays responsive. If it throws, the
            // exception surfaces here: the user is told and the dialog closes without the OK view.
            try
            {
                await Task.Factory.StartNew(() =>
                {
                    RunAction.Invoke();
                }, tokenSource.Token);
            }
            catch (Exception e)
            {
                MessageBox.Show("生成GIF失败：" + e.Message);
                DialogResult = false;
                return;
            }

            // Reached only when RunAction finished without throwing.
            LoadingUI = Visibility.Hidden;
            OkUI = Visibility.Visible;
        }

        public ReactiveCommand CloseCmd => new ReactiveCommand()
            .WithSubscribe(() =>
            {
                DialogResult = false;
            })
            .AddTo(Disposables);

        public ReactiveCommand NewDoCmd => new ReactiveCommand()
            .WithSubscribe(() =>
            {
                DialogResult = true;
            })
            .AddTo(Disposables);

        public ReactiveCommand OpenFolderCmd => new ReactiveCommand()
            .WithSubscribe(() =>
            {
                try
                {
                    // For example, Outdir C:\out and FileName a.gif give /select,"C:\out\a.gif",
                    // so Explorer opens the folder with the file highlighted; the quotes keep
                    // paths with spaces in one argument.
                    var file = Path.Combine(Outdir, FileName);
                    if (File.Exists(file))
                    {
                        Process.Start("explorer.exe", "/select," + "\"" + file + "\"");
                    }
                }
                catch
                {
                    // ignored
                }

                // Runs even if nothing opened: a missing file skips Explorer, and a null path or a
                // failed launch is swallowed above.
                DialogResult = false;
            })
            .AddTo(Disposables);
    }
}
