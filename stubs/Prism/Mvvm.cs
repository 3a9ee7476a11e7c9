// Stand-in for Prism's MVVM part (Prism.Mvvm), which is not served: BindableBase and the
// view-model locator, with only the members NorreRel calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Prism.Mvvm
{
    /// <summary>
    /// Unlike Prism, this stub has no default resolver or factory: both delegates must be set
    /// before any view auto-wires, or GetViewModel throws NullReferenceException. Prism's defaults
    /// are a naming convention and Activator.CreateInstance.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class ViewModelLocationProvider
    {
        private static Func<Type, Type> viewTypeToViewModelType;
        private static Func<Type, object> viewModelFactory;

        public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type> resolver)
        {
            viewTypeToViewModelType = resolver;
        }

        public static void SetDefaultViewModelFactory(Func<Type, object> factory)
        {
            viewModelFactory = factory;
        }

        internal static object GetViewModel(Type viewType)
        {
            return viewModelFactory(viewTypeToViewModelType(viewType));
        }
    }

    /// <summary>
    /// AutoWireViewModel="True" in a view's XAML sets its DataContext to the view model that the
    /// resolver names and the factory gives.
    /// </summary>
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, (d, e) =>
            {
                if ((bool)e.NewValue && d is FrameworkElement view)
                    view.DataContext = ViewModelLocationProvider.GetViewModel(view.GetType());
            }));

        public static bool GetAutoWireViewModel(DependencyObject obj) { return (bool)obj.GetValue(AutoWireViewModelProperty); }

        public static void SetAutoWireViewModel(DependencyObject obj, bool value) { obj.SetValue(AutoWireViewModelProperty, value); }
    }
}
