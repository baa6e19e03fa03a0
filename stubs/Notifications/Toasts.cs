// Stand-in for Microsoft.Toolkit.Uwp.Notifications (ToastContentBuilder, ToastActivationType,
// ToastNotificationManagerCompat, ToastNotificationActivatedEventArgsCompat): the members the app
// calls. There is no Windows notification centre behind it, so Show() refuses and the app's own
// fallback (the tray balloon) tells the user.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastActivationType
    {
        /// <summary>Starts or brings up the app with the button's arguments.</summary>
        Foreground,

        /// <summary>Opens the button's arguments as a link.</summary>
        Protocol,
    }

    /// <summary>Builds a toast from lines of text and buttons.</summary>
    public class ToastContentBuilder
    {
        private readonly List<string> _texts = new List<string>();
        private readonly List<(string Content, ToastActivationType Type, string Arguments)> _buttons = new List<(string, ToastActivationType, string)>();

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text ?? throw new ArgumentNullException(nameof(text)));
            return this;
        }

        public ToastContentBuilder AddButton(string content, ToastActivationType activationType, string arguments)
        {
            _buttons.Add((content, activationType, arguments));
            return this;
        }

        /// <summary>Hands the toast to the Windows notification centre, which this build lacks.</summary>
        public void Show()
        {
            if (_texts.Count == 0)
            {
                throw new InvalidOperationException("A toast needs at least one line of text.");
            }

            var toast = string.Join(" / ", _texts) + string.Concat(_buttons.Select(x => " [" + x.Content + "]"));
            throw new PlatformNotSupportedException("No Windows notification centre is available to show the toast: " + toast);
        }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    /// <summary>
    /// Where the notification centre reports a toast (or one of its buttons) the user clicked;
    /// with no notification centre, no toast is shown and nothing is reported.
    /// </summary>
    public static class ToastNotificationManagerCompat
    {
        // Never raised: no toast reaches a notification centre here.
#pragma warning disable CS0067
        public static event OnActivated OnActivated;
#pragma warning restore CS0067
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        public ToastNotificationActivatedEventArgsCompat(string argument)
        {
            Argument = argument;
        }

        /// <summary>The arguments of the clicked toast or button.</summary>
        public string Argument { get; }
    }
}
