// Stand-in for Caliburn.Micro 3.x (PropertyChangedBase, BindableCollection, Execute, IoC):
// written from the app's calls, only the members it uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    /// <summary>
    /// Base for bindable objects; change notifications are raised on the UI thread.
    /// </summary>
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Tells bindings that every property may have changed.</summary>
        public void Refresh()
        {
            NotifyOfPropertyChange(string.Empty);
        }

        public virtual void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            Execute.OnUIThread(() => OnPropertyChanged(new PropertyChangedEventArgs(propertyName)));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            NotifyOfPropertyChange(((MemberExpression)body).Member.Name);
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }

    public interface IObservableCollection<T> : IList<T>, INotifyPropertyChanged, INotifyCollectionChanged
    {
        void Refresh();
    }

    /// <summary>
    /// An observable list whose changes are made on the UI thread, so bound lists can be filled
    /// from any thread.
    /// </summary>
    public class BindableCollection<T> : ObservableCollection<T>, IObservableCollection<T>
    {
        public BindableCollection()
        {
        }

        public BindableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        public void Refresh()
        {
            Execute.OnUIThread(() =>
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            });
        }

        protected override void InsertItem(int index, T item) => Execute.OnUIThread(() => base.InsertItem(index, item));

        protected override void SetItem(int index, T item) => Execute.OnUIThread(() => base.SetItem(index, item));

        protected override void RemoveItem(int index) => Execute.OnUIThread(() => base.RemoveItem(index));

        protected override void ClearItems() => Execute.OnUIThread(() => base.ClearItems());
    }

    /// <summary>
    /// Runs work on the UI thread (the application's dispatcher); without one, on the caller's.
    /// </summary>
    public static class Execute
    {
        private static Dispatcher UiDispatcher => Application.Current?.Dispatcher;

        private static bool OnUiThreadNow => UiDispatcher == null || UiDispatcher.CheckAccess();

        public static void OnUIThread(this System.Action action)
        {
            if (OnUiThreadNow)
            {
                action();
            }
            else
            {
                UiDispatcher.Invoke(action);
            }
        }

        public static Task OnUIThreadAsync(this System.Action action)
        {
            if (!OnUiThreadNow)
            {
                return UiDispatcher.InvokeAsync(action).Task;
            }

            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }
    }

    /// <summary>
    /// Service locator; the bootstrapper points it at the app's container.
    /// </summary>
    public static class IoC
    {
        public static Func<Type, string, object> GetInstance = (service, key) => throw new InvalidOperationException("IoC is not initialized.");
        public static Func<Type, IEnumerable<object>> GetAllInstances = service => throw new InvalidOperationException("IoC is not initialized.");
        public static Action<object> BuildUp = instance => throw new InvalidOperationException("IoC is not initialized.");

        public static T Get<T>(string key = null)
        {
            return (T)GetInstance(typeof(T), key);
        }

        public static IEnumerable<T> GetAll<T>()
        {
            foreach (var instance in GetAllInstances(typeof(T)))
            {
                yield return (T)instance;
            }
        }
    }
}
