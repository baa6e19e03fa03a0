/*
 * Defines two modal message dialogs, a radio button that can be unchecked by clicking it again, a
 * text box that filters a collection as the user types, and a loader user control. In each dialog,
 * the static Show creates a new instance and configures its text, buttons, countdown and checkbox
 * through SetProperties. It then blocks in ShowDialog, and returns whatever result the clicked
 * button's handler stored. Each handler runs its stored action, publishes an OnShowOverlay message
 * with the overlay turned off, and closes the window. Window_Loaded publishes the overlay turned
 * on and centres the dialog over the main window. The static messageBox, CountdownTimer and
 * EventAggregator are shared by every instance of their class.
 */
namespace TalveTro.App.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Caliburn.Micro;
    using TalveTro.Common.Logging;
    using Models;
    using TalveTro.App.Properties;

    public partial class MessageBoxExtendedThreeVerticalButton
    {
        /// <summary>
        /// Called through DynamicInvoke with PositiveParams; because the field type is a
        /// parameterless Action, the params must be null or empty or the invocation throws.
        /// </summary>
        private readonly Action PositiveAction;
        private readonly Action NegativeAction;
        private readonly object[] PositiveParams;
        private readonly object[] NegativeParams;

        /// <summary>
        /// Value returned by Show; it stays OK when the window closes without a button handler
        /// running, for example through closebox.
        /// </summary>
        MessageBoxResult MessageBoxExtendedResult = MessageBoxResult.OK;
        /// <summary>
        /// Holds only the most recent dialog created by Show, so closebox reaches that one and a
        /// later Show replaces the reference; dialogs built with the public constructors are never
        /// stored here.
        /// </summary>
        private static MessageBoxExtendedThreeVerticalButton messageBox;
        /// <summary>
        /// Static, so every instance publishes its overlay messages through whichever aggregator
        /// was last assigned.
        /// </summary>
        public static IEventAggregator EventAggregator { get; set; }

        public MessageBoxExtendedThreeVerticalButton()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Takes Caption before Message, while SetProperties takes Message first; the call below
        /// swaps them back into place. This path configures only the buttons and colours, and it
        /// stores actions that Show never supplies.
        /// </summary>
        public MessageBoxExtendedThreeVerticalButton(string Caption, string Message, MessageBoxButton Buttons = MessageBoxButton.OK,
            Action PositiveButtonAction = null, object[] PositiveButtonParams = null, Action NegativeButtonAction = null,
            object[] NegativeButtonParams = null, bool invertButtonColors = false)
        {
            InitializeComponent();
            SetProperties(Message, Caption, Buttons, invertButtonColors:invertButtonColors);
            PositiveAction = PositiveButtonAction;
            NegativeAction = NegativeButtonAction;
            PositiveParams = PositiveButtonParams;
            NegativeParams = NegativeButtonParams;
        }

        #region Events
        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            // The result depends on the button's displayed text rather than on the Buttons value.
            // The localized Yes text gives Yes; any other text gives OK. SetProperties puts Yes on
            // this button for OK and OKCancel too, so those return Yes unless
            // positiveButtonContent replaces it, e.g. "Retry" gives OK.
            MessageBoxExtendedResult = (PositiveButton.Content.ToString() == Properties.Resources.Yes.ToString()) ? MessageBoxResult.Yes : MessageBoxResult.OK;
            DialogResult = true;
            // The action runs while the dialog and overlay are still showing; both are removed
            // only after it returns.
            PositiveAction?.DynamicInvoke(PositiveParams);
            RemoveBlur();
            Close();
        }
        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            // Text equal to the localized No (the YesNo and YesNoCancel layouts) gives No. The
            // localized Cancel text of OKCancel, or any custom negativeButtonContent, gives
            // Cancel. The countdown also calls this handler, with null arguments.
            MessageBoxExtendedResult = (NegativeButton.Content.ToString() == Properties.Resources.No.ToString()) ? MessageBoxResult.No : MessageBoxResult.Cancel;
            DialogResult = false;
            NegativeAction?.DynamicInvoke(NegativeParams);
            RemoveBlur();
            Close();

        }
        /// <summary>
        /// SetProperties touches the skip button's text only when skipButtonContent is given. The
        /// result is No if the text equals the localized Skip and None otherwise, and this handler
        /// runs the negative action.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxExtendedResult = (SkipButton.Content.ToString() == Properties.Resources.Skip.ToString()) ? MessageBoxResult.No : MessageBoxResult.None;
            DialogResult = false;
            NegativeAction?.DynamicInvoke(NegativeParams);
            RemoveBlur();
            Close();
        }
        private void MoveWindow(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Hides Window.Show with a static, modal variant that blocks the caller until the dialog
        /// closes. Because it uses the parameterless constructor, PositiveAction and NegativeAction
        /// stay null here, so the buttons only set the returned result.
        /// </summary>
        public static new MessageBoxResult Show(string Message, string Caption, MessageBoxButton Buttons = MessageBoxButton.OK,
            string popTitle = "", bool invertButtonColors = false, string positiveButtonContent = "", string negativeButtonContent = "", string skipButtonContent = "", bool EnableBackground = true,
            bool IsFromAppSettings = false, bool IsChangePassword = false, bool IsDontShowAgain = false, bool ShowTimer = false, bool ShowCheckBox = false, bool IsTextWrap = false)
        {
            messageBox = new MessageBoxExtendedThreeVerticalButton();

            messageBox.SetProperties(Message, Caption, Buttons, popTitle, invertButtonColors, positiveButtonContent, negativeButtonContent,
                skipButtonContent, IsFromAppSettings, IsDontShowAgain, ShowTimer, ShowCheckBox, IsTextWrap);

            messageBox.ShowDialog();
            return messageBox.MessageBoxExtendedResult;
        }

        /// <summary>
        /// Writes the checkbox state into the shared user setting and saves after every toggle. An
        /// indeterminate (null) state leaves the setting as it was but still triggers a save.
        /// </summary>
        private void HandleDontShowMessageCheck(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as System.Windows.Controls.CheckBox;
            if (checkBox?.IsChecked == true)
                Common.UserSettings.IsDontShowMessageAgain = true;
            else if (checkBox?.IsChecked == false)
                Common.UserSettings.IsDontShowMessageAgain = false;
            Common.SaveSettings(true);
        }

        #endregion

        #region Functions
        /// <summary>
        /// Order matters here: defaults are applied first (negative button hidden, positive button
        /// showing Yes), then the Buttons switch, then any custom button text. Custom text
        /// therefore always wins, and it also changes which MessageBoxResult the click handlers
        /// report.
        /// </summary>
        private void SetProperties(string Message,
            string Caption, MessageBoxButton Buttons, string popTitle = "", bool invertButtonColors = false, string positiveButtonContent = "", string negativeButtonContent = "",
            string skipButtonContent = "",
             bool IsFromAppSettings = false, bool IsDontShowAgain = false, bool ShowTimer = false, bool ShowCheckBox = false, bool IsTextWrap = false)
        {
            CaptionBlock.Text = Caption;
            MessageBlock.Text = Message;

            if (ShowTimer)
            {
                TimerString.Visibility = Visibility.Visible;
            }
            else
            {
                TimerString.Visibility = Visibility.Collapsed;
            }

            // The countdown starts during setup, before ShowDialog, so its first second begins
            // before the window is on screen.
            if (ShowTimer)
            {
                StartCountdown();
            }
            if (ShowCheckBox)
            {
                Dontshowcheck.Visibility = Visibility.Visible;
            }
            else
            {
                Dontshowcheck.Visibility = Visibility.Collapsed;
            }

            // With MessageBoxButton.OK, no switch case matches, so these defaults leave a single
            // visible button reading Yes.
            NegativeButton.Visibility = Visibility.Collapsed;
            PositiveButton.Content = Properties.Resources.Yes;

            MessageBlock.FlowDirection = FlowDirection.LeftToRight;
            CaptionBlock.FlowDirection = FlowDirection.LeftToRight;
            CaptionBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            switch (Buttons)
            {
                case MessageBoxButton.OKCancel:
                    NegativeButton.Visibility = Visibility.Visible;
                    NegativeButton.Content = Properties.Resources.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                // YesNoCancel produces the same two buttons as YesNo; this enum value adds no
                // third button.
                case MessageBoxButton.YesNoCancel:
                    NegativeButton.Visibility = Visibility.Visible;
                    PositiveButton.Content = Properties.Resources.Yes;
                    NegativeButton.Content = Properties.Resources.No;

                    break;
            }

            // A null or empty argument keeps the text chosen above.
            if (!string.IsNullOrEmpty(positiveButtonContent))
                PositiveButton.Content = positiveButtonContent;
            if (!string.IsNullOrEmpty(negativeButtonContent))
                NegativeButton.Content = negativeButtonContent;
            if (!string.IsNullOrEmpty(skipButtonContent))
                SkipButton.Content = skipButtonContent;

            if (invertButtonColors)
            {
                // Only PositiveButton is restyled, using the GrayButton style from the application
                // resources.
                var style = (Style)Application.Current.Resources["GrayButton"];
                PositiveButton.Style = style;
            }

            // Wrapping is only ever switched on; since Show builds a fresh window each time, a
            // later dialog without IsTextWrap starts from the XAML default.
            if (IsTextWrap)
            {
                CaptionBlock.TextWrapping = TextWrapping.Wrap;
            }
        }

        /// <summary>
        /// Static, so all instances of this class share one timer slot and StopTimer halts
        /// whichever timer was created last.
        /// </summary>
        public static DispatcherTimer CountdownTimer { get; set; }

        /// <summary>
        /// Stops any earlier timer before InitializeTimer replaces the reference, so an older
        /// dialog's countdown does not keep ticking.
        /// </summary>
        private void StartCountdown()
        {
            if (CountdownTimer != null)
            {
                CountdownTimer.Stop();
            }
            InitializeTimer();
            CountdownTimer.Start();
        }

        public static void StopTimer()
        {
            try
            {
                if (CountdownTimer != null)
                {
                    CountdownTimer.Stop();
                }

            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Counts down from 15 and substitutes the number for "$$$" in the resource text.
        /// secondsRemaining is captured by the Tick lambda, so each timer keeps its own count. Each
        /// tick stops the timer, decrements the count and redraws the text: 15 is shown
        /// immediately, then 14 through 0 at one-second ticks. The timer restarts only while the
        /// count is above zero, so after about 15 seconds, at 0, no further tick fires and the
        /// dialog closes through the negative path.
        /// </summary>
        private void InitializeTimer()
        {
            var secondsRemaining = 15;
            string baseText = Properties.Resources.MessageBoxReconnectText;
            TimerString.Text = $"{baseText.Replace("$$$", secondsRemaining.ToString())}";

            CountdownTimer = new DispatcherTimer();
            CountdownTimer.Interval = TimeSpan.FromSeconds(1);
            CountdownTimer.Tick += (s, e) =>
            {
                CountdownTimer.Stop();

                secondsRemaining--;
                TimerString.Text = $"{baseText.Replace("$$$", secondsRemaining.ToString())}";

                if (secondsRemaining > 0)
                {
                    CountdownTimer.Start();
                }
                else
                {
                    StopTimer();
                    // Passing nulls is allowed because the handler ignores sender and args. The
                    // result becomes No or Cancel depending on the negative button's text, and
                    // NegativeAction runs as if the user had clicked.
                    NegativeButton_Click(null, null);
                }
            };
        }



        #endregion



        /// <summary>
        /// Any exception is logged and swallowed, so the dialog still shows at its default position
        /// if centring fails.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow;

                Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(EventAggregator, new OnShowOverlay() { ShowOverlayScreen = true });

                // For a main window that is not visible, a fixed size is written first so the
                // centring below uses known dimensions.
                if (!mainWindow.IsVisible)
                {
                    mainWindow.Width = 610.4;
                    mainWindow.Height = 515.2;
                }


                // Centres on the main window. For example, main Left 100, Width 610.4 and dialog
                // ActualWidth 400 give 100 + (610.4 - 400) / 2 = 205.2.
                Left = mainWindow.Left + (mainWindow.Width - ActualWidth) /2;
                Top = mainWindow.Top + (mainWindow.Height - ActualHeight) /2;
            }  
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The timer text is visible only when ShowTimer was set, so the shared timer is
                // stopped only for dialogs that started it.
                if (TimerString.Visibility == Visibility.Visible)
                    StopTimer();
                // Publishes the overlay-off message again, covering closes that bypass the button
                // handlers; after a button click, it is sent twice.
                RemoveBlur();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private void RemoveBlur()
        {
            // PublishOnUIThreadAsync is not awaited, so subscribers may handle the message after
            // the window has already closed.
            Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(EventAggregator, new OnShowOverlay() { ShowOverlayScreen = false });
        }

        public static void closebox()
        {
            try
            {
                // The overlay is hidden first, so it is cleared even when no dialog has been shown
                // and messageBox is null.
                Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(EventAggregator, new OnShowOverlay() { ShowOverlayScreen = false });
                messageBox?.Close();

            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }
    }

    public partial class MessageBoxExtendedVerticalButton
    {
        /// <summary>
        /// Same roles as in the three-button dialog. This class has no skip button and no text-wrap
        /// option, and every member below follows the same rules unless noted.
        /// </summary>
        private readonly Action PositiveAction;
        private readonly Action NegativeAction;
        private readonly object[] PositiveParams;
        private readonly object[] NegativeParams;

        MessageBoxResult MessageBoxExtendedResult = MessageBoxResult.OK;
        private static MessageBoxExtendedVerticalButton messageBox;
        public static IEventAggregator EventAggregator { get; set; }

        public MessageBoxExtendedVerticalButton()
        {
            InitializeComponent();
        }
        public MessageBoxExtendedVerticalButton(string Caption, string Message, MessageBoxButton Buttons = MessageBoxButton.OK,
            Action PositiveButtonAction = null, object[] PositiveButtonParams = null, Action NegativeButtonAction = null,
            object[] NegativeButtonParams = null, bool invertButtonColors = false)
        {
            InitializeComponent();
            SetProperties(Message, Caption, Buttons, invertButtonColors: invertButtonColors);
            PositiveAction = PositiveButtonAction;
            NegativeAction = NegativeButtonAction;
            PositiveParams = PositiveButtonParams;
            NegativeParams = NegativeButtonParams;
        }

        #region Events
        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxExtendedResult = (PositiveButton.Content.ToString() == Properties.Resources.Yes.ToString()) ? MessageBoxResult.Yes : MessageBoxResult.OK;
            DialogResult = true;
            PositiveAction?.DynamicInvoke(PositiveParams);
            RemoveBlur();
            Close();
        }
        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxExtendedResult = (NegativeButton.Content.ToString() == Properties.Resources.No.ToString()) ? MessageBoxResult.No : MessageBoxResult.Cancel;
            DialogResult = false;
            NegativeAction?.DynamicInvoke(NegativeParams);
            RemoveBlur();
            Close();

        }


        private void MoveWindow(object sender, MouseButtonEventArgs e)
        {
           
        }

        /// <summary>
        /// Same flow as the three-button Show; the arguments are passed to SetProperties
        /// positionally, so the parameter order of both methods must stay aligned.
        /// </summary>
        public static new MessageBoxResult Show(string Message, string Caption, MessageBoxButton Buttons = MessageBoxButton.OK,
            string popTitle = "", bool invertButtonColors = false, string positiveButtonContent = "", string negativeButtonContent = "", bool EnableBackground = true,
            bool IsFromAppSettings = false, bool IsChangePassword = false, bool IsDontShowAgain = false, bool ShowTimer = false, bool ShowCheckBox = false)
        {
            messageBox = new MessageBoxExtendedVerticalButton();
            messageBox.SetProperties(Message, Caption, Buttons, popTitle, invertButtonColors, positiveButtonContent, negativeButtonContent,
                 IsFromAppSettings, IsDontShowAgain, ShowTimer, ShowCheckBox);


            messageBox.ShowDialog();
            return messageBox.MessageBoxExtendedResult;
        }

        private void HandleDontShowMessageCheck(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as System.Windows.Controls.CheckBox;
            if (checkBox?.IsChecked == true)
                Common.UserSettings.IsDontShowMessageAgain = true;
            else if (checkBox?.IsChecked == false)
                Common.UserSettings.IsDontShowMessageAgain = false;
            Common.SaveSettings(true);
        }

        #endregion

        #region Functions
        /// <summary>
        /// Same ordering as the three-button version: defaults, then the Buttons switch, then
        /// custom text overrides.
        /// </summary>
        private void SetProperties(string Message,
            string Caption, MessageBoxButton Buttons, string popTitle = "", bool invertButtonColors = false, string positiveButtonContent = "", string negativeButtonContent = "",
             bool IsFromAppSettings = false, bool IsDontShowAgain = false, bool ShowTimer = false, bool ShowCheckBox = false)
        {


            CaptionBlock.Text = Caption;
            MessageBlock.Text = Message;

            if (ShowTimer)
            {
                TimerString.Visibility = Visibility.Visible;
            }
            else
            {
                TimerString.Visibility = Visibility.Collapsed;
            }

            if (ShowTimer)
            {
                StartCountdown();
            }
            if (ShowCheckBox)
            {
                Dontshowcheck.Visibility = Visibility.Visible;
            }
            else
            {
                Dontshowcheck.Visibility = Visibility.Collapsed;
            }

            NegativeButton.Visibility = Visibility.Collapsed;
            PositiveButton.Content = Properties.Resources.Yes;


            MessageBlock.FlowDirection = FlowDirection.LeftToRight;
            CaptionBlock.FlowDirection = FlowDirection.LeftToRight;
            CaptionBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
           
            switch (Buttons)
            {
                case MessageBoxButton.OKCancel:
                    NegativeButton.Visibility = Visibility.Visible;
                    NegativeButton.Content = Properties.Resources.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                case MessageBoxButton.YesNoCancel:
                    NegativeButton.Visibility = Visibility.Visible;
                    PositiveButton.Content = Properties.Resources.Yes;
                    NegativeButton.Content = Properties.Resources.No;

                    break;
            }

            if (!string.IsNullOrEmpty(positiveButtonContent))
                PositiveButton.Content = positiveButtonContent;
            if (!string.IsNullOrEmpty(negativeButtonContent))
                NegativeButton.Content = negativeButtonContent;


            if (invertButtonColors)
            {
                var style = (Style)Application.Current.Resources["GrayButton"];
                PositiveButton.Style = style;
            }
        }

        public static DispatcherTimer CountdownTimer { get; set; }

        private void StartCountdown()
        {
            if (CountdownTimer != null)
            {
                CountdownTimer.Stop();
            }
            InitializeTimer();
            CountdownTimer.Start();
        }

        public static void StopTimer()
        {
            try
            {
                if (CountdownTimer != null)
                {
                    CountdownTimer.Stop();
                }

            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Same 15-second countdown, ending in NegativeButton_Click, as in the three-button dialog.
        /// </summary>
        private void InitializeTimer()
        {
            var secondsRemaining = 15;
            string baseText = Properties.Resources.MessageBoxReconnectText;
            
            TimerString.Text = $"{baseText.Replace("$$$", secondsRemaining.ToString())}";

            CountdownTimer = new DispatcherTimer();
            CountdownTimer.Interval = TimeSpan.FromSeconds(1);
            CountdownTimer.Tick += (s, e) =>
            {
                CountdownTimer.Stop();

                secondsRemaining--;
                
                TimerString.Text = $"{baseText.Replace("$$$", secondsRemaining.ToString())}";

                if (secondsRemaining > 0)
                {
                    CountdownTimer.Start();
                }
                else
                {
                    StopTimer();
                    NegativeButton_Click(null, null);
                }
            };
        }



        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                var mainWindow = Application.Current.MainWindow;
                // Removes the main window from the taskbar whenever this dialog loads; this class
                // sets the flag only here.
                mainWindow.ShowInTaskbar = false;

                Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(EventAggregator, new OnShowOverlay() { ShowOverlayScreen = true });

                if (!mainWindow.IsVisible)
                {
                    mainWindow.Width = 610.4;
                    mainWindow.Height = 515.2;
                }


                // Centres the dialog exactly as the three-button version does.
                Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
                Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }

        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TimerString.Visibility == Visibility.Visible)
                    StopTimer();
                RemoveBlur();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        private void RemoveBlur()
        {
            Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(EventAggregator, new OnShowOverlay() { ShowOverlayScreen = false });

         }

        public static void closebox()
        {
            try
            {
                Caliburn.Micro.EventAggregatorExtensions.PublishOnUIThreadAsync(EventAggregator, new OnShowOverlay() { ShowOverlayScreen = false });
                messageBox?.Close();

            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }
    }

    /// <summary>
    /// A radio button that also unchecks when clicked while already checked. WasChecked follows the
    /// checked state: set in OnChecked, cleared in OnUnchecked. OnClick reads it to choose between
    /// unchecking and the normal radio behaviour.
    /// </summary>
    public class RevealControl : System.Windows.Controls.RadioButton
    {
        /// <summary>
        /// Dependency property so Heading can be bound or styled; it defaults to an empty string.
        /// </summary>
        public static readonly System.Windows.DependencyProperty HeadingProperty =
            System.Windows.DependencyProperty.Register("Heading", typeof(string), typeof(RevealControl),
                new System.Windows.PropertyMetadata(""));

        public string Heading
        {
            get => (string)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        public bool WasChecked { get; set; }

        protected override void OnChecked(System.Windows.RoutedEventArgs e)
        {
            base.OnChecked(e);

            if (!WasChecked)
            {
                WasChecked = true;
            }
        }

        protected override void OnUnchecked(System.Windows.RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            // Also runs when another radio button in the same group takes the check, so the next
            // click on this one checks it again.
            WasChecked = false;
        }

        /// <summary>
        /// Example: a first click on an unchecked control calls base.OnClick, which checks it and
        /// sets WasChecked. A second click sets IsChecked false, which runs OnUnchecked and clears
        /// WasChecked.
        /// </summary>
        protected override void OnClick()
        {
            if (WasChecked)
                IsChecked = false;
            else
                base.OnClick();
        }
    }

    /// <summary>
    /// A text box that applies the Filter predicate to ItemsSource's default collection view each
    /// time its text changes. The predicate receives only the items, not the text, so it must read
    /// the search text by its own means.
    /// </summary>
    public class SearchBox : System.Windows.Controls.TextBox  
    {

        public static readonly System.Windows.DependencyProperty ItemsSourceProperty =
            System.Windows.DependencyProperty.RegisterAttached("ItemsSource", typeof(System.Collections.IEnumerable), typeof(SearchBox));

        public static readonly System.Windows.DependencyProperty FilterProperty =
            System.Windows.DependencyProperty.Register("Filter", typeof(System.Predicate<object>), typeof(SearchBox));

        public static readonly System.Windows.DependencyProperty HintTextProperty =
            System.Windows.DependencyProperty.Register("HintText", typeof(string),typeof(SearchBox), new System.Windows.PropertyMetadata(""));

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public System.Predicate<object> Filter
        {
            get => (System.Predicate<object>)GetValue(FilterProperty);
            set => SetValue(FilterProperty, value);
        }

        public string HintText
        {
            get => (string)GetValue(HintTextProperty);
            set => SetValue(HintTextProperty, value);
        }

        protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            // Filtering starts only once both are set, and setting them alone does not refresh the
            // view; the next text change does.
            if (Filter != null && ItemsSource != null)
            {
                // GetDefaultView returns the same view for the same collection, so other controls
                // bound to ItemsSource without their own view see the same filtering.
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsSource);
                view.Filter = Filter;
                view.Refresh();
            }
        }
    }

    public partial class SwitchAccountLoader : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Loads the control's XAML content.
        /// </summary>
        public SwitchAccountLoader()
        {
            InitializeComponent();
        }
    }
}
