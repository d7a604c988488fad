// Stand-in for the Prism.Wpf and Prism.Core packages: region navigation (IRegionManager, RegionManager with
// the RegionName attached property, NavigationResult) and ViewModelLocator.AutoWireViewModel.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback);
    }

    public class NavigationContext
    {
        public NavigationContext(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result)
        {
            Context = context;
            Result = result;
        }

        public NavigationContext Context { get; }

        public bool? Result { get; }
    }

    /// <summary>
    /// A region is a ContentControl named with RegionManager.RegionName; navigating puts the view registered
    /// under that name into it. Each view is created on its first navigation and kept for later ones.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        static readonly Dictionary<string, ContentControl> hosts = new Dictionary<string, ContentControl>();
        readonly Dictionary<string, Func<object>> factories = new Dictionary<string, Func<object>>();
        readonly Dictionary<string, object> views = new Dictionary<string, object>();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

        static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is string name && d is ContentControl host)
            {
                hosts[name] = host;
            }
        }

        public void RegisterForNavigation(string viewName, Func<object> create)
        {
            factories[viewName] = create;
        }

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback)
        {
            var context = new NavigationContext(new Uri(source, UriKind.Relative));
            if (!hosts.TryGetValue(regionName, out ContentControl host) || !factories.TryGetValue(source, out Func<object> create))
            {
                navigationCallback?.Invoke(new NavigationResult(context, false));
                return;
            }
            host.Dispatcher.Invoke(() =>
            {
                string key = regionName + "/" + source;
                if (!views.TryGetValue(key, out object view))
                {
                    view = create();
                    views[key] = view;
                }
                host.Content = view;
                navigationCallback?.Invoke(new NavigationResult(context, true));
            });
        }
    }
}

namespace Prism.Mvvm
{
    public static class ViewModelLocationProvider
    {
        static Func<Type, object> factory = type => Activator.CreateInstance(type);

        public static void SetDefaultViewModelFactory(Func<Type, object> viewModelFactory)
        {
            factory = viewModelFactory;
        }

        internal static object Create(Type viewModelType) => factory(viewModelType);
    }

    /// <summary>
    /// AutoWireViewModel="True" on a view GifClient.Views.XView sets its DataContext to a new
    /// GifClient.ViewModels.XViewModel from the same assembly, made by ViewModelLocationProvider's factory.
    /// </summary>
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, OnAutoWireViewModelChanged));

        public static bool GetAutoWireViewModel(DependencyObject element) => (bool)element.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject element, bool value) => element.SetValue(AutoWireViewModelProperty, value);

        static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue || DesignerProperties.GetIsInDesignMode(d) || !(d is FrameworkElement view))
            {
                return;
            }
            Type viewType = view.GetType();
            // Only Model is appended, so a view whose name does not end in View finds no view
            // model and keeps its DataContext; Prism appends ViewModel to such names.
            Type viewModelType = viewType.Assembly.GetType(viewType.FullName.Replace(".Views.", ".ViewModels.") + "Model");
            if (viewModelType != null)
            {
                view.DataContext = ViewModelLocationProvider.Create(viewModelType);
            }
        }
    }
}
