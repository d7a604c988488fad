/*
 * Base view model that collects subscriptions in Disposables so that one Dispose call releases
 * them all.
 */
using Reactive.Bindings;
using System;
using System.Reactive.Disposables;

namespace GifClient.ViewModels
{
    public class ViewModelBase:BindableBase,IDisposable
    {
      
        //IDispose 释放不用的元素

        protected CompositeDisposable Disposables { get; } = new CompositeDisposable();
        public void Dispose()
        {
             Disposables.Dispose();
        }


    }
}
