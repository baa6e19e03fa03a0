// Stand-in for Caliburn.Micro 3.x's view location, name conventions and actions (ViewLocator,
// ViewModelBinder, View.Model, Message.Attach, ActionExecutionContext): written from the app's
// views and view models.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    /// <summary>
    /// Finds the view of a view model: X.ViewModels.FooViewModel is shown by X.Views.FooView
    /// (looked for in the view model's assembly, then in the bootstrapper's); a view model
    /// without its own view uses its base class's.
    /// </summary>
    public static class ViewLocator
    {
        internal static readonly List<Assembly> Assemblies = new List<Assembly>();

        public static UIElement LocateForModel(object model, DependencyObject displayLocation, object context)
        {
            // A view the screen already has is reused while nothing else shows it.
            if (model is Screen screen && screen.GetView(context) is FrameworkElement cached && !(cached is Window)
                && cached.Parent == null && VisualTreeHelper.GetParent(cached) == null)
            {
                // A cached view that already has a parent is not reused here, so a new one is
                // created. Caliburn.Micro reuses a cached view that is not a window even while it
                // has a parent.
                return cached;
            }

            for (var type = model.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                var name = type.FullName;
                if (name == null || !name.EndsWith("Model", StringComparison.Ordinal))
                {
                    continue;
                }

                var viewName = name.Substring(0, name.Length - "Model".Length).Replace(".ViewModels.", ".Views.");
                var viewType = new[] { type.Assembly }.Concat(Assemblies)
                    .Select(x => x.GetType(viewName))
                    .FirstOrDefault(x => x != null && typeof(UIElement).IsAssignableFrom(x));
                if (viewType != null)
                {
                    return (UIElement)Activator.CreateInstance(viewType);
                }
            }

            return new TextBlock { Text = "Cannot find view for " + model.GetType() + "." };
        }
    }

    /// <summary>
    /// Binds a view to its view model: sets the DataContext, binds named elements by convention
    /// and tells the screen about its view.
    /// </summary>
    public static class ViewModelBinder
    {
        private static readonly ConditionalWeakTable<FrameworkElement, object> Bound = new ConditionalWeakTable<FrameworkElement, object>();

        public static void Bind(object model, DependencyObject view, object context)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = model;
                if (!Bound.TryGetValue(element, out var boundModel) || !ReferenceEquals(boundModel, model))
                {
                    Bound.Remove(element);
                    Bound.Add(element, model);
                    ApplyConventions(model, element);
                }
            }

            (model as Screen)?.AttachView(view, context);
        }

        // An element's x:Name names the view model's property it shows or, for a button, the
        // method it runs (enabled by a CanName property when there is one).
        private static void ApplyConventions(object model, FrameworkElement root)
        {
            var modelType = model.GetType();
            foreach (var element in NamedElements(root).ToList())
            {
                // Only buttons are wired to methods here, and only to methods without parameters.
                // Caliburn.Micro attaches an action to any element named like a public method,
                // using that element's default event, and fills parameters by their names.
                var method = modelType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => x.Name == element.Name && x.GetParameters().Length == 0 && !x.IsSpecialName);
                if (element is ButtonBase button && method != null)
                {
                    button.Click += (s, e) => Invoke(model, method, new object[0]);
                    var guard = FindProperty(modelType, "Can" + method.Name);
                    if (guard != null && !BindingOperations.IsDataBound(button, UIElement.IsEnabledProperty))
                    {
                        button.SetBinding(UIElement.IsEnabledProperty, new Binding(guard.Name) { Source = model, Mode = BindingMode.OneWay });
                    }

                    continue;
                }

                var property = FindProperty(modelType, element.Name);
                if (property != null)
                {
                    BindProperty(element, property, modelType);
                }
            }
        }

        private static void BindProperty(FrameworkElement element, PropertyInfo property, Type modelType)
        {
            var type = property.PropertyType;
            var isBool = type == typeof(bool) || type == typeof(bool?);
            switch (element)
            {
                case Selector selector:
                    BindItems(selector, property);
                    var name = property.Name;
                    var singular = name.EndsWith("ies") ? name.Substring(0, name.Length - 3) + "y"
                        : name.EndsWith("s") ? name.Substring(0, name.Length - 1) : name;
                    // The names are tried in the order Selected, Active, Current. Caliburn.Micro
                    // tries Active first, then Selected, then Current, so a view model with more
                    // than one of them binds differently.
                    var selected = new[] { "Selected", "Active", "Current" }
                        .Select(x => FindProperty(modelType, x + singular))
                        .FirstOrDefault(x => x != null);
                    if (selected != null)
                    {
                        SetBinding(selector, Selector.SelectedItemProperty, selected, null);
                    }

                    break;
                case ItemsControl items:
                    BindItems(items, property);
                    break;
                case TextBox textBox:
                    SetBinding(textBox, TextBox.TextProperty, property, null);
                    break;
                case TextBlock textBlock:
                    SetBinding(textBlock, TextBlock.TextProperty, property, null);
                    break;
                case ToggleButton toggle when isBool:
                    SetBinding(toggle, ToggleButton.IsCheckedProperty, property, null);
                    break;
                case RangeBase range:
                    SetBinding(range, RangeBase.ValueProperty, property, null);
                    break;
                case Image image:
                    SetBinding(image, Image.SourceProperty, property, null);
                    break;
                case ContentControl content when !(content is UserControl):
                    SetBinding(content, IsSimple(type) ? ContentControl.ContentProperty : View.ModelProperty, property, null);
                    break;
                default:
                    if (isBool || type == typeof(Visibility))
                    {
                        SetBinding(element, UIElement.VisibilityProperty, property, isBool ? new BooleanToVisibilityConverter() : null);
                    }

                    break;
            }
        }

        // Lists of view models show each item's own view unless the XAML gives a template; a list
        // with items written in the XAML keeps them.
        private static void BindItems(ItemsControl items, PropertyInfo property)
        {
            if (items.HasItems && items.ItemsSource == null)
            {
                return;
            }

            SetBinding(items, ItemsControl.ItemsSourceProperty, property, null);
            var itemType = property.PropertyType.GetInterfaces().Concat(new[] { property.PropertyType })
                .FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
            if (itemType != null && !IsSimple(itemType) && items.ItemTemplate == null && items.ItemTemplateSelector == null
                && string.IsNullOrEmpty(items.DisplayMemberPath))
            {
                var host = new FrameworkElementFactory(typeof(ContentControl));
                host.SetBinding(View.ModelProperty, new Binding());
                host.SetValue(Control.IsTabStopProperty, false);
                items.ItemTemplate = new DataTemplate { VisualTree = host };
            }
        }

        // Elements bound in XAML, or given a value there, keep it.
        private static void SetBinding(FrameworkElement element, DependencyProperty target, PropertyInfo property, IValueConverter converter)
        {
            if (BindingOperations.IsDataBound(element, target) || element.ReadLocalValue(target) != DependencyProperty.UnsetValue)
            {
                return;
            }

            var writable = property.GetSetMethod() != null;
            // A writable property takes the target's default binding mode here. Caliburn.Micro
            // binds a property with a public setter TwoWay and any other property OneWay.
            var binding = new Binding(property.Name)
            {
                Mode = writable ? BindingMode.Default : BindingMode.OneWay,
                Converter = converter,
            };
            if (target == TextBox.TextProperty)
            {
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            }

            element.SetBinding(target, binding);
        }

        private static bool IsSimple(Type type) => type.IsValueType || type == typeof(string);

        // Named elements of this view, not those inside the nested views it holds.
        private static IEnumerable<FrameworkElement> NamedElements(FrameworkElement root)
        {
            var pending = new Queue<object>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                if (current != root && current is FrameworkElement element && !string.IsNullOrEmpty(element.Name))
                {
                    yield return element;
                }

                if (current is DependencyObject node && (current == root || !(current is UserControl || current is Window)))
                {
                    foreach (var child in LogicalTreeHelper.GetChildren(node))
                    {
                        pending.Enqueue(child);
                    }
                }
            }
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }

        internal static object Invoke(object target, MethodInfo method, object[] arguments)
        {
            try
            {
                // The method's return value is only handed back, and both callers here ignore it.
                // Caliburn.Micro's actions run a returned Task, IResult or sequence of IResult as
                // a coroutine.
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>View.Model: the host shows the view of the view model it is given.</summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        // A screen is shown by its located view; any other value is shown as it is.
        private static void OnModelChanged(DependencyObject host, DependencyPropertyChangedEventArgs e)
        {
            var content = e.NewValue;
            // Only a Screen gets a located view here, and the context is always null.
            // Caliburn.Micro locates a view for any non-null model, and it takes the context from
            // the host's View.Context.
            if (content is Screen)
            {
                var view = ViewLocator.LocateForModel(content, host, null);
                ViewModelBinder.Bind(content, view, null);
                content = view;
            }

            if (host is ContentControl control)
            {
                control.Content = content;
            }
            else if (host is ContentPresenter presenter)
            {
                presenter.Content = content;
            }
        }
    }

    /// <summary>
    /// Message.Attach="[Event KeyDown] = [Action KeyDownAction($executionContext)]; Save": runs a
    /// method of the nearest DataContext that has it when the event fires (a bare action uses
    /// Click on buttons, SelectionChanged on selectors, Loaded elsewhere). Parameters may be
    /// $eventArgs, $executionContext, $dataContext, $source/$this or a literal.
    /// </summary>
    public static class Message
    {
        private static readonly Regex Syntax = new Regex(
            @"^\s*(?:\[\s*Event\s+(?<event>\w+)\s*\]\s*=\s*)?\[?\s*(?:Action\s+)?(?<method>\w+)\s*(?:\((?<args>[^)]*)\))?\s*\]?\s*$");

        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);

        public static void SetAttach(DependencyObject d, string value) => d.SetValue(AttachProperty, value);

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element) || !(e.NewValue is string text))
            {
                return;
            }

            foreach (var part in text.Split(';').Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var match = Syntax.Match(part);
                if (!match.Success)
                {
                    throw new FormatException("Cannot read the action \"" + part + "\".");
                }

                // Any element other than a button or a selector falls back to Loaded here.
                // Caliburn.Micro takes each element type's own default event, such as TextChanged
                // for a TextBox.
                var eventName = match.Groups["event"].Success ? match.Groups["event"].Value
                    : element is ButtonBase ? "Click" : element is Selector ? "SelectionChanged" : "Loaded";
                var arguments = match.Groups["args"].Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                var trigger = new ActionTrigger(element, match.Groups["method"].Value, arguments);
                var evt = element.GetType().GetEvent(eventName)
                    ?? throw new ArgumentException(element.GetType().Name + " has no event " + eventName + ".");
                evt.AddEventHandler(element, Delegate.CreateDelegate(evt.EventHandlerType, trigger, typeof(ActionTrigger).GetMethod(nameof(ActionTrigger.Fire))));
            }
        }

        private sealed class ActionTrigger
        {
            private readonly FrameworkElement _source;
            private readonly string _methodName;
            private readonly string[] _arguments;

            public ActionTrigger(FrameworkElement source, string methodName, string[] arguments)
            {
                _source = source;
                _methodName = methodName;
                _arguments = arguments;
            }

            public void Fire(object sender, EventArgs e)
            {
                var context = new ActionExecutionContext { Source = _source, EventArgs = e };
                for (DependencyObject current = _source; current != null && context.Method == null; current = ParentOf(current))
                {
                    var target = (current as FrameworkElement)?.DataContext;
                    context.Method = target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(x => x.Name == _methodName && x.GetParameters().Length == _arguments.Length);
                    context.Target = target;
                }

                if (context.Method == null)
                {
                    throw new InvalidOperationException("No target found for method " + _methodName + ".");
                }

                var guard = ViewModelBinder.FindProperty(context.Target.GetType(), "Can" + _methodName);
                if (guard?.PropertyType == typeof(bool) && !(bool)guard.GetValue(context.Target))
                {
                    return;
                }

                var parameters = context.Method.GetParameters();
                var values = _arguments.Select((x, i) => Resolve(x, context, parameters[i].ParameterType)).ToArray();
                ViewModelBinder.Invoke(context.Target, context.Method, values);
            }

            private static DependencyObject ParentOf(DependencyObject d)
            {
                return (d is Visual ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d);
            }

            private static object Resolve(string argument, ActionExecutionContext context, Type type)
            {
                switch (argument.ToLowerInvariant())
                {
                    case "$eventargs":
                        return context.EventArgs;
                    case "$executioncontext":
                        return context;
                    case "$datacontext":
                        return context.Source.DataContext;
                    // $this gives the element itself here, and any other unquoted word is read as
                    // a literal. In Caliburn.Micro, $this gives the element's default property
                    // value, and an x:Name gives that element's value.
                    case "$source":
                    case "$this":
                        return context.Source;
                }

                var literal = argument.Trim('\'', '"');
                return type == typeof(string) || type == typeof(object) ? literal
                    : TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, literal);
            }
        }
    }

    /// <summary>What an action runs with: the element, the event's arguments, target and method.</summary>
    public class ActionExecutionContext
    {
        public FrameworkElement Source { get; set; }

        public EventArgs EventArgs { get; set; }

        public object Target { get; set; }

        public MethodInfo Method { get; set; }
    }
}
