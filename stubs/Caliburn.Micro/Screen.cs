// Stand-in for Caliburn.Micro 3.x's screens and conductors (Screen,
// Conductor<T>.Collection.OneActive): written from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Caliburn.Micro
{
    /// <summary>
    /// A view model with a life cycle (initialized once, activated, deactivated or closed) that
    /// knows the views showing it.
    /// </summary>
    public class Screen : PropertyChangedBase
    {
        private static readonly object DefaultContext = new object();
        private readonly Dictionary<object, object> _views = new Dictionary<object, object>();
        private string _displayName;
        private bool _isActive;
        private bool _isClosed;

        public Screen()
        {
            _displayName = GetType().FullName;
        }

        public virtual string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyOfPropertyChange(nameof(DisplayName));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            private set
            {
                _isActive = value;
                NotifyOfPropertyChange(nameof(IsActive));
            }
        }

        public bool IsInitialized { get; private set; }

        /// <summary>The conductor that holds this screen, if any.</summary>
        public object Parent { get; set; }

        /// <summary>
        /// Activation and deactivation here run only the virtual methods and raise no Activated,
        /// Deactivating or Deactivated events, which Caliburn.Micro's Screen raises.
        /// </summary>
        internal void Activate()
        {
            if (IsActive)
            {
                return;
            }

            if (!IsInitialized)
            {
                IsInitialized = true;
                OnInitialize();
            }

            IsActive = true;
            OnActivate();
        }

        internal void Deactivate(bool close)
        {
            // A screen that is already closed and not active is skipped, so closing it a second
            // time does not run OnDeactivate again. Caliburn.Micro's Screen deactivates any
            // initialized screen again whenever close is true.
            if (!IsActive && !(close && IsInitialized && !_isClosed))
            {
                return;
            }

            IsActive = false;
            _isClosed = close;
            OnDeactivate(close);
            if (close)
            {
                _views.Clear();
            }
        }

        /// <summary>Runs once, before the first activation.</summary>
        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate(bool close)
        {
        }

        /// <summary>Runs when an attached view has loaded.</summary>
        protected virtual void OnViewLoaded(object view)
        {
        }

        public virtual object GetView(object context = null)
        {
            _views.TryGetValue(context ?? DefaultContext, out var view);
            return view;
        }

        internal void AttachView(object view, object context)
        {
            _views[context ?? DefaultContext] = view;

            if (view is FrameworkElement element && !element.IsLoaded)
            {
                RoutedEventHandler loaded = null;
                loaded = (s, e) =>
                {
                    element.Loaded -= loaded;
                    OnViewLoaded(view);
                };
                element.Loaded += loaded;
            }
            else
            {
                OnViewLoaded(view);
            }
        }

        /// <summary>Answers whether the screen may close; the default is yes.</summary>
        public virtual void CanClose(System.Action<bool> callback)
        {
            callback(true);
        }

        /// <summary>
        /// Closes the screen: its conductor closes it, or else the window showing it closes
        /// (with the dialog result when it is a dialog).
        /// </summary>
        public void TryClose(bool? dialogResult = null)
        {
            if (Parent is IConductor conductor)
            {
                conductor.DeactivateItem(this, true);
                return;
            }

            var view = _views.Values.OfType<DependencyObject>().FirstOrDefault();
            var window = view as Window ?? (view != null ? Window.GetWindow(view) : null);
            if (window != null)
            {
                WindowManager.Close(window, dialogResult);
            }
            else
            {
                // With no conductor and no window, this stub closes the screen itself.
                // Caliburn.Micro's TryClose instead only logs that it needs a conductor or a view
                // it can close, and leaves the screen as it is.
                Deactivate(true);
            }
        }

        internal static void CanCloseItem(object item, System.Action<bool> callback)
        {
            if (item is Screen screen)
            {
                screen.CanClose(callback);
            }
            else
            {
                callback(true);
            }
        }
    }

    public interface IConductor
    {
        void ActivateItem(object item);

        void DeactivateItem(object item, bool close);
    }

    /// <summary>A conductor with one active item; the item is activated with it.</summary>
    public abstract class ConductorBaseWithActiveItem<T> : Screen, IConductor where T : class
    {
        private T _activeItem;

        public T ActiveItem
        {
            get => _activeItem;
            set => ActivateItem(value);
        }

        public abstract void ActivateItem(T item);

        public abstract void DeactivateItem(T item, bool close);

        void IConductor.ActivateItem(object item) => ActivateItem((T)item);

        void IConductor.DeactivateItem(object item, bool close) => DeactivateItem((T)item, close);

        /// <summary>Deactivates (or closes) the current item and activates the new one.</summary>
        protected virtual void ChangeActiveItem(T newItem, bool closePrevious)
        {
            (_activeItem as Screen)?.Deactivate(closePrevious);
            newItem = EnsureItem(newItem);
            if (IsActive)
            {
                (newItem as Screen)?.Activate();
            }

            _activeItem = newItem;
            NotifyOfPropertyChange(nameof(ActiveItem));
        }

        protected virtual T EnsureItem(T newItem)
        {
            if (newItem is Screen screen)
            {
                screen.Parent = this;
            }

            return newItem;
        }

        protected override void OnActivate()
        {
            (ActiveItem as Screen)?.Activate();
        }

        protected bool IsActiveItem(T item) => item != null && ReferenceEquals(item, _activeItem);
    }

    /// <summary>Holds the conductor kinds the app uses.</summary>
    public class Conductor<T> where T : class
    {
        public class Collection
        {
            /// <summary>
            /// Holds many items, one of them active; switching deactivates the previous item
            /// and keeps it in the list.
            /// </summary>
            public class OneActive : ConductorBaseWithActiveItem<T>
            {
                /// <summary>
                /// OneActive keeps Screen's CanClose here, which answers yes at once.
                /// Caliburn.Micro's OneActive first asks each of its items whether it may close.
                /// </summary>
                private readonly BindableCollection<T> _items = new BindableCollection<T>();

                public override void ActivateItem(T item)
                {
                    if (IsActiveItem(item))
                    {
                        if (IsActive)
                        {
                            (item as Screen)?.Activate();
                        }

                        return;
                    }

                    ChangeActiveItem(item, false);
                }

                public override void DeactivateItem(T item, bool close)
                {
                    if (item == null)
                    {
                        return;
                    }

                    if (!close)
                    {
                        (item as Screen)?.Deactivate(false);
                        return;
                    }

                    CanCloseItem(item, canClose =>
                    {
                        if (canClose)
                        {
                            CloseItem(item);
                        }
                    });
                }

                // A closed active item hands over to its neighbour in the list.
                private void CloseItem(T item)
                {
                    if (IsActiveItem(item))
                    {
                        var index = _items.IndexOf(item);
                        var next = index > 0 ? _items[index - 1] : _items.Count > index + 1 ? _items[index + 1] : null;
                        ChangeActiveItem(next, true);
                    }
                    else
                    {
                        (item as Screen)?.Deactivate(true);
                    }

                    _items.Remove(item);
                    if (item is Screen screen && ReferenceEquals(screen.Parent, this))
                    {
                        screen.Parent = null;
                    }
                }

                protected override T EnsureItem(T newItem)
                {
                    if (newItem != null && !_items.Contains(newItem))
                    {
                        _items.Add(newItem);
                    }

                    return base.EnsureItem(newItem);
                }

                protected override void OnDeactivate(bool close)
                {
                    if (!close)
                    {
                        (ActiveItem as Screen)?.Deactivate(false);
                        return;
                    }

                    foreach (var screen in _items.OfType<Screen>().ToList())
                    {
                        screen.Deactivate(true);
                    }

                    _items.Clear();
                }
            }
        }
    }
}
