namespace TalveTro.App.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Threading;
    using Caliburn.Micro;
    using TalveTro.Common.Logging;
    using Models;

    /// <summary>
    /// The app's modal message box: a caption, a message, up to two buttons with custom labels, an
    /// optional close (X) button, reconnect countdown and "don't show again" box. The result follows
    /// its siblings MessageBoxExtendedVerticalButton and MessageBoxExtendedThreeVerticalButton: the
    /// positive button gives Yes when it shows the localized Yes text and OK otherwise, the negative
    /// button No when it shows the localized No text and Cancel otherwise. Closing it any other way
    /// (the X button, closebox, the window frame) gives None.
    /// </summary>
    public partial class MessageBoxExtended
    {
        MessageBoxResult MessageBoxExtendedResult = MessageBoxResult.None;
        private static MessageBoxExtended messageBox;
        public static IEventAggregator EventAggregator { get; set; }
        public static DispatcherTimer CountdownTimer { get; set; }

        public MessageBoxExtended()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog modally and returns the user's choice. <paramref name="icon"/> is the
        /// small heading line above the caption (the app passes its alert title there); disabled gives
        /// the positive button the GrayButton style; isFromRenewConnection shows the close (X) button,
        /// as the connection prompts ask; showTimer counts down from 15 seconds and then
        /// presses the negative button; owner, when given, is the window the dialog is centred on.
        /// isFromAppSettings and isChangePassword are taken for the callers' positional form, as the
        /// siblings take them, and change nothing.
        /// </summary>
        public static new MessageBoxResult Show(string message, string message_title = "", MessageBoxButton buttons = MessageBoxButton.OK,
            string icon = "", bool disabled = false, string primaryButtonText = "", string secondaryButtonText = "", bool isFromRenewConnection = false,
            bool isFromAppSettings = false, bool isChangePassword = false, bool isDontShowAgain = false, bool showTimer = false,
            bool showCheckBox = false, bool isTextWrap = false, Window owner = null)
        {
            // A window can only be built on the UI thread; callers on a worker thread are handed
            // over to it and wait for the answer.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => Show(message, message_title, buttons, icon, disabled, primaryButtonText, secondaryButtonText,
                    isFromRenewConnection, isFromAppSettings, isChangePassword, isDontShowAgain, showTimer, showCheckBox, isTextWrap, owner));
            }

            // The static field keeps the dialog on screen so closebox and StopTimer can reach it.
            var box = new MessageBoxExtended();
            messageBox = box;
            box.SetProperties(message, message_title, buttons, icon, disabled, primaryButtonText, secondaryButtonText, isFromRenewConnection,
                isDontShowAgain, showTimer, showCheckBox, isTextWrap);
            if (owner != null && !ReferenceEquals(owner, box) && owner.IsLoaded)
            {
                box.Owner = owner;
            }

            box.ShowDialog();
            return box.MessageBoxExtendedResult;
        }

        #region Events
        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxExtendedResult = (PositiveButton.Content?.ToString() == Properties.Resources.Yes) ? MessageBoxResult.Yes : MessageBoxResult.OK;
            CloseWith(true);
        }

        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxExtendedResult = (NegativeButton.Content?.ToString() == Properties.Resources.No) ? MessageBoxResult.No : MessageBoxResult.Cancel;
            CloseWith(false);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxExtendedResult = MessageBoxResult.None;
            CloseWith(false);
        }

        private void HandleDontShowMessageCheck(object sender, RoutedEventArgs e)
        {
            // Saved on every change, so the choice holds even when the countdown closes the dialog.
            Common.UserSettings.IsDontShowMessageAgain = Dontshowcheck.IsChecked == true;
            Common.SaveSettings(true);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks the shell to dim the main window while this dialog is open.
                PublishOverlay(true);

                var centreOn = Owner ?? Application.Current?.MainWindow;
                if (centreOn == null || ReferenceEquals(centreOn, this))
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    return;
                }

                // A hidden main window gets the shell's size so the centring has real numbers.
                if (!centreOn.IsVisible)
                {
                    centreOn.Width = 610.4;
                    centreOn.Height = 515.2;
                }

                Left = centreOn.Left + (centreOn.Width - ActualWidth) / 2;
                Top = centreOn.Top + (centreOn.Height - ActualHeight) / 2;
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
                StopOwnTimer();
                PublishOverlay(false);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }
        #endregion

        #region Functions
        private void SetProperties(string message, string caption, MessageBoxButton buttons, string icon, bool disabled,
            string primaryButtonText, string secondaryButtonText, bool isFromRenewConnection, bool isDontShowAgain, bool showTimer,
            bool showCheckBox, bool isTextWrap)
        {
            Title = string.IsNullOrEmpty(caption) ? App.AppName : caption;
            CaptionBlock.Text = caption ?? string.Empty;
            CaptionBlock.Visibility = string.IsNullOrEmpty(caption) ? Visibility.Collapsed : Visibility.Visible;
            MessageBlock.Text = message ?? string.Empty;
            IconTitleBlock.Text = icon ?? string.Empty;
            IconTitleBlock.Visibility = string.IsNullOrEmpty(icon) ? Visibility.Collapsed : Visibility.Visible;
            CloseButton.Visibility = isFromRenewConnection ? Visibility.Visible : Visibility.Collapsed;
            CaptionBlock.TextWrapping = isTextWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;

            Dontshowcheck.IsChecked = isDontShowAgain;
            Dontshowcheck.Visibility = showCheckBox ? Visibility.Visible : Visibility.Collapsed;

            // As in the siblings: one OK button by default; OKCancel, YesNo and YesNoCancel add the
            // negative button. Custom labels override the defaults when not empty.
            NegativeButton.Visibility = Visibility.Collapsed;
            PositiveButton.Content = Properties.Resources.OK;
            switch (buttons)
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

            if (!string.IsNullOrEmpty(primaryButtonText))
                PositiveButton.Content = primaryButtonText;
            if (!string.IsNullOrEmpty(secondaryButtonText))
                NegativeButton.Content = secondaryButtonText;

            if (disabled && Application.Current?.Resources["GrayButton"] is Style style)
            {
                PositiveButton.Style = style;
            }

            TimerString.Visibility = showTimer ? Visibility.Visible : Visibility.Collapsed;
            if (showTimer)
            {
                StartTimer();
            }
        }

        private void StartTimer()
        {
            // The timer is static and shared, so a countdown of an earlier dialog is stopped first.
            CountdownTimer?.Stop();

            var secondsRemaining = 15;
            string baseText = Properties.Resources.MessageBoxReconnectText;
            // "$$$" in the resource text is replaced with the seconds left on every tick.
            TimerString.Text = baseText.Replace("$$$", secondsRemaining.ToString());

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) =>
            {
                secondsRemaining--;
                TimerString.Text = baseText.Replace("$$$", secondsRemaining.ToString());
                if (secondsRemaining <= 0)
                {
                    timer.Stop();
                    // At zero the negative button is pressed, as in the siblings.
                    NegativeButton_Click(null, null);
                }
            };
            CountdownTimer = timer;
            timer.Start();
        }

        private void StopOwnTimer()
        {
            if (CountdownTimer != null && TimerString.Visibility == Visibility.Visible)
            {
                CountdownTimer.Stop();
            }
        }

        private void CloseWith(bool dialogResult)
        {
            StopOwnTimer();
            try
            {
                // DialogResult can only be set while the window is shown modally.
                DialogResult = dialogResult;
            }
            catch (InvalidOperationException)
            {
            }
            PublishOverlay(false);
            Close();
        }

        private static void PublishOverlay(bool show)
        {
            if (EventAggregator != null)
            {
                EventAggregator.PublishOnUIThreadAsync(new OnShowOverlay() { ShowOverlayScreen = show });
            }
        }

        /// <summary>
        /// Stops the reconnect countdown of the dialog on screen, leaving the dialog open. Safe to
        /// call when no countdown runs.
        /// </summary>
        public static void StopTimer()
        {
            try
            {
                CountdownTimer?.Stop();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }

        /// <summary>
        /// Closes the dialog on screen, if any, with the result None and clears the overlay.
        /// Exceptions are logged, so callers may call this at any time.
        /// </summary>
        public static void closebox()
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(closebox);
                    return;
                }

                PublishOverlay(false);
                var box = messageBox;
                messageBox = null;
                if (box != null && box.IsLoaded)
                {
                    box.MessageBoxExtendedResult = MessageBoxResult.None;
                    box.CloseWith(false);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
            }
        }
        #endregion
    }
}
