// Stand-in for the MahApps.Metro control library (MetroWindow, HamburgerMenu, Flyout,
// FlyoutsControl, ProgressRing): plain WPF controls with only the members the app uses; their
// looks are in Themes/Generic.xaml.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MahApps.Metro.Controls
{
    /// <summary>The app's window class; a plain window here.</summary>
    public class MetroWindow : Window
    {
    }

    public class ItemClickEventArgs : RoutedEventArgs
    {
        public ItemClickEventArgs(object clickedItem)
        {
            ClickedItem = clickedItem;
        }

        public object ClickedItem { get; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs args);

    /// <summary>
    /// A side pane listing items and, below them, option items, beside the content. The pane is
    /// CompactPaneLength wide, OpenPaneLength while open (over the content), on the control's
    /// Background. Clicking an item selects it and raises ItemClick (OptionsItemClick for an
    /// option).
    /// </summary>
    public class HamburgerMenu : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(HamburgerMenu));

        public static readonly DependencyProperty OptionsItemsSourceProperty = DependencyProperty.Register(
            nameof(OptionsItemsSource), typeof(IEnumerable), typeof(HamburgerMenu));

        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(HamburgerMenu));

        public static readonly DependencyProperty OptionsItemTemplateProperty = DependencyProperty.Register(
            nameof(OptionsItemTemplate), typeof(DataTemplate), typeof(HamburgerMenu));

        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
            nameof(SelectedIndex), typeof(int), typeof(HamburgerMenu),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SelectedOptionsIndexProperty = DependencyProperty.Register(
            nameof(SelectedOptionsIndex), typeof(int), typeof(HamburgerMenu),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
            nameof(IsPaneOpen), typeof(bool), typeof(HamburgerMenu),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty OpenPaneLengthProperty = DependencyProperty.Register(
            nameof(OpenPaneLength), typeof(double), typeof(HamburgerMenu), new PropertyMetadata(240.0));

        public static readonly DependencyProperty CompactPaneLengthProperty = DependencyProperty.Register(
            nameof(CompactPaneLength), typeof(double), typeof(HamburgerMenu), new PropertyMetadata(48.0));

        static HamburgerMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HamburgerMenu), new FrameworkPropertyMetadata(typeof(HamburgerMenu)));
        }

        public event ItemClickEventHandler ItemClick;

        public event ItemClickEventHandler OptionsItemClick;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public IEnumerable OptionsItemsSource
        {
            get => (IEnumerable)GetValue(OptionsItemsSourceProperty);
            set => SetValue(OptionsItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public DataTemplate OptionsItemTemplate
        {
            get => (DataTemplate)GetValue(OptionsItemTemplateProperty);
            set => SetValue(OptionsItemTemplateProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public int SelectedOptionsIndex
        {
            get => (int)GetValue(SelectedOptionsIndexProperty);
            set => SetValue(SelectedOptionsIndexProperty, value);
        }

        public bool IsPaneOpen
        {
            get => (bool)GetValue(IsPaneOpenProperty);
            set => SetValue(IsPaneOpenProperty, value);
        }

        public double OpenPaneLength
        {
            get => (double)GetValue(OpenPaneLengthProperty);
            set => SetValue(OpenPaneLengthProperty, value);
        }

        public double CompactPaneLength
        {
            get => (double)GetValue(CompactPaneLengthProperty);
            set => SetValue(CompactPaneLengthProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            HookClicks("PART_ButtonsListView", args => ItemClick?.Invoke(this, args));
            HookClicks("PART_OptionsListView", args => OptionsItemClick?.Invoke(this, args));
        }

        private void HookClicks(string partName, System.Action<ItemClickEventArgs> raise)
        {
            if (GetTemplateChild(partName) is ListBox list)
            {
                list.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) =>
                {
                    if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem container)
                    {
                        raise(new ItemClickEventArgs(list.ItemContainerGenerator.ItemFromContainer(container)));
                    }
                }), true);
            }
        }
    }

    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom,
    }

    /// <summary>
    /// This stub's FlyoutTheme has only Dark and Light, while MahApps's FlyoutTheme also has Adapt,
    /// Inverse and Accent.
    /// </summary>
    public enum FlyoutTheme
    {
        Dark,
        Light,
    }

    /// <summary>
    /// A panel with a header and a close button, shown while IsOpen, docked to the side its
    /// Position names, dark or light by its Theme.
    /// </summary>
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Position), typeof(Flyout), new PropertyMetadata(Position.Left));

        public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
            nameof(Theme), typeof(FlyoutTheme), typeof(Flyout), new PropertyMetadata(FlyoutTheme.Dark));

        static Flyout()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public Position Position
        {
            get => (Position)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public FlyoutTheme Theme
        {
            get => (FlyoutTheme)GetValue(ThemeProperty);
            set => SetValue(ThemeProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_CloseButton") is Button close)
            {
                close.Click += (s, e) => SetCurrentValue(IsOpenProperty, false);
            }
        }
    }

    /// <summary>
    /// Lays its flyouts over each other; an item that is not a Flyout is shown in one, whose
    /// Header, IsOpen, Position and Theme follow the item's properties of those names unless an
    /// ItemContainerStyle says otherwise.
    /// </summary>
    public class FlyoutsControl : ItemsControl
    {
        static FlyoutsControl()
        {
            var panel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
            panel.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(FlyoutsControl), new FrameworkPropertyMetadata(panel));
        }

        protected override bool IsItemItsOwnContainerOverride(object item) => item is Flyout;

        protected override DependencyObject GetContainerForItemOverride() => new Flyout();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element == item)
            {
                return;
            }

            // The base class puts an item in a headered container's header: it belongs in the body.
            var flyout = (Flyout)element;
            flyout.ClearValue(HeaderedContentControl.HeaderProperty);
            flyout.ClearValue(HeaderedContentControl.HeaderTemplateProperty);
            flyout.Content = item;
            flyout.ContentTemplate = ItemTemplate;
            if (ItemContainerStyle != null)
            {
                return;
            }

            foreach (var property in new[] { HeaderedContentControl.HeaderProperty, Flyout.IsOpenProperty, Flyout.PositionProperty, Flyout.ThemeProperty })
            {
                if (item.GetType().GetProperty(property.Name) != null)
                {
                    BindingOperations.SetBinding(element, property, new Binding(property.Name) { Source = item });
                }
            }
        }
    }

    /// <summary>A spinning ring shown while IsActive.</summary>
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static ProgressRing()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }
}
