/*
 * Backs a dialog whose only outcome is closing. CloseCmd sets DialogResult to false, and the
 * subscription then runs CloseAction, which the owner must assign first. The initial null that is
 * pushed when the subscription starts fails the HasValue check, so it does not close the dialog.
 */
using GifClient.Model;
using GifClient.Util;
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Reactive.Linq;
using System.Windows;

namespace GifClient.ViewModels
{
    public class NDVipViewModel : ViewModelBase
    {
        public NDVipViewModel()
        {
            this.ObserveProperty(o => o.DialogResult).Subscribe(x =>
            {
                if (x.HasValue)
                {
                    //关闭窗口
                    CloseAction();
                }
            }).AddTo(Disposables);
        }

        public Action CloseAction { get; set; }


        private bool? dialogResult;
        public bool? DialogResult
        {
            get => dialogResult;
            set => SetProperty(ref dialogResult, value);
        }

        public ReactiveCommand CloseCmd
            => new ReactiveCommand().WithSubscribe(() =>
            {
                DialogResult = false;
            }).AddTo(Disposables);

    }
}
