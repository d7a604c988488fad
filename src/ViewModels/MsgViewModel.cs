/*
 * Backs a message dialog that has a text, two button captions, a visibility flag for each button
 * and a nullable result. OkCmd sets DialogResult to true and CloseCmd sets it to false. A
 * subscription on DialogResult then calls CloseAction, which the owner assigns to hide the dialog.
 * The owner reads DialogResult once the dialog has unloaded.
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
    public class MsgViewModel : ViewModelBase
    {
        public MsgViewModel()
        {
            // ObserveProperty pushes the current value when it subscribes, so the initial null
            // arrives first. The HasValue check skips it, and only a true or false answer closes
            // the dialog.
            this.ObserveProperty(o => o.DialogResult).Subscribe(x =>
            {
                if (x.HasValue)
                {
                    //关闭窗口
                    CloseAction();
                }
            }).AddTo(Disposables);
        }

        /// <summary>
        /// Must be assigned before DialogResult gets a value, because the subscription in the
        /// constructor calls it directly.
        /// </summary>
        public Action CloseAction { get; set; }


        private bool? dialogResult;
        public bool? DialogResult
        {
            get => dialogResult;
            set => SetProperty(ref dialogResult, value);
        }

        private string text = "";
        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        private string buttonText1 = "buttonText1";
        public string ButtonText1
        {
            get => buttonText1;
            set => SetProperty(ref buttonText1, value);
        }

        private string buttonText2 = "buttonText2";
        public string ButtonText2
        {
            get => buttonText2;
            set => SetProperty(ref buttonText2, value);
        }

        /// <summary>
        /// Both button flags start false, so the owner turns on each button it needs, as ReStartCmd
        /// in PuzzleViewModel does for both.
        /// </summary>
        private bool buttonText1Show = false;
        public bool ButtonText1Show
        {
            get => buttonText1Show;
            set => SetProperty(ref buttonText1Show, value);
        }
        private bool buttonText2Show = false;
        public bool ButtonText2Show
        {
            get => buttonText2Show;
            set => SetProperty(ref buttonText2Show, value);
        }
        public ReactiveCommand CloseCmd
            => new ReactiveCommand().WithSubscribe(() =>
            {
                DialogResult = false;
            }).AddTo(Disposables);

        public ReactiveCommand OkCmd
            => new ReactiveCommand().WithSubscribe(() =>
            {
                DialogResult = true;
            }).AddTo(Disposables);

    }
}
