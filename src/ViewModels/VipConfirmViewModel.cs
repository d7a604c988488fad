/*
 * Lets a VIP confirmation dialog end with a result: the close command sets DialogResult to false
 * and the buy command sets it to true, and each then calls CloseAction, which the view supplies.
 */
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;

namespace GifClient.ViewModels
{
    public enum VipStep
    {
        SelectPackage,
        Payment
    }

    public class VipConfirmViewModel : ViewModelBase
    {
        /// <summary>
        /// Null is allowed; DialogResult still changes.
        /// </summary>
        public  Action CloseAction { get; set; }

        private bool? dialogResult;
        public bool? DialogResult
        {
            get { return dialogResult; }
            set { SetProperty(ref dialogResult, value); }
        }

        /// <summary>
        /// Each read of this property builds a new command and adds it to Disposables.
        /// </summary>
        public ReactiveCommand CloseCmd =>
            new ReactiveCommand()
                .WithSubscribe(() =>
                {
                    
                    // Set before CloseAction so whatever closes the dialog already sees the
                    // result.
                    DialogResult = false;
                    CloseAction?.Invoke();
                })
                .AddTo(Disposables);
        public ReactiveCommand BuyCmd =>
            new ReactiveCommand()
                .WithSubscribe(() =>
                {
                    DialogResult = true;
                    CloseAction?.Invoke();
                })
                .AddTo(Disposables);
    }
}
