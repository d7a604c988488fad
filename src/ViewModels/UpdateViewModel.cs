/*
 * Holds what an update prompt shows: whether a newer version exists, its version text and its
 * download address. NowUpdateCmd opens that address through the shell. CloseCmd sets DialogResult
 * to false and closes directly through CloseAction, which may be left unset.
 */
using System;
using System.Diagnostics;
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace GifClient.ViewModels
{
    public class UpdateViewModel : ViewModelBase
    {
        private bool newVer;

        public bool NewVer
        {
            get { return newVer; }
            set => SetProperty(ref newVer, value);
        }

        private bool? dialogResult;

        public bool? DialogResult
        {
            get { return dialogResult; }
            set => SetProperty(ref dialogResult, value);
        }

        private string newVersion;

        public string NewVersion
        {
            get { return newVersion; }
            set => SetProperty(ref newVersion, value);
        }

        private string url;

        public string Url
        {
            get { return url; }
            set => SetProperty(ref url, value);
        }

        public Action CloseAction { get; set; }

        public ReactiveCommand NowUpdateCmd => new ReactiveCommand()
            .WithSubscribe(() =>
            {
                // UseShellExecute lets the system open the address with its default handler, such
                // as a browser, instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            })
            .AddTo(Disposables);

        public ReactiveCommand CloseCmd => new ReactiveCommand()
            .WithSubscribe(() =>
            {
                DialogResult = false;
                CloseAction?.Invoke();
            })
            .AddTo(Disposables);
    }
}
