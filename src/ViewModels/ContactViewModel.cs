/*
 * Gives a view a close command, created once and cached, that calls the CloseAction its host
 * assigned and does nothing when none is set.
 */
using GifClient.Util;
using LiteDB;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Reactive.Linq;
using System.Text.Json;
using System.Windows;

namespace GifClient.ViewModels
{
    public class ContactViewModel : ViewModelBase
    {
        public Action CloseAction { get; set; }

        private ReactiveCommand closeCmd;
        public ReactiveCommand CloseCmd => closeCmd ??= new ReactiveCommand().WithSubscribe(() =>
        {
            this.CloseAction?.Invoke();
        }).AddTo(this.Disposables);
    }
}
