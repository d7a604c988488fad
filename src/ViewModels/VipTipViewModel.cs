/*
 * Backs a small prompt dialog with three commands. Each command closes the dialog through
 * CloseAction. Continue first sets DialogResult to false and choose-package sets it to true, so
 * the caller can tell them apart, while Close leaves it null.
 */
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace GifClient.ViewModels
{
    public class VipTipViewModel : ViewModelBase
    {
        public Action CloseAction { get; set; }
        private bool? dialogResult;
        public bool? DialogResult
        {
            get => dialogResult;
            set => SetProperty(ref dialogResult, value);
        }
        private ReactiveCommand closeCmd, continueCmd, choicePackageCmd;
        /// <summary>
        /// Each command is created on first access, cached in its field and added to Disposables,
        /// so it is built only once.
        /// </summary>
        public ReactiveCommand CloseCmd => closeCmd ??= new ReactiveCommand().WithSubscribe(()=>
        {
            CloseAction?.Invoke();
        }).AddTo(Disposables);
        public ReactiveCommand ContinueCmd => continueCmd ??= new ReactiveCommand().WithSubscribe(() =>
        {
            DialogResult = false;
            CloseAction?.Invoke();
        }).AddTo(Disposables);
        public ReactiveCommand ChoicePackageCmd => choicePackageCmd ??= new ReactiveCommand().WithSubscribe(() =>
        {
            DialogResult = true;
            CloseAction?.Invoke();
        }).AddTo(Disposables);
    }
}
