/*
 * A WPF button exposes an IsShrinked flag for its template or styles to bind to, and whenever
 * VpnState changes it turns that flag on for 400 milliseconds. The pulse goes through the static
 * LastCreated reference set in the constructor. It therefore lands on the most recently
 * constructed ConnectButton, not on the instance whose VpnState changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace TalveTro.App.UserControls
{
    public class ConnectButton : Button
    {
        public static readonly DependencyProperty IsShrinkedProperty = DependencyProperty.Register(
   "IsShrinked", typeof(bool), typeof(ConnectButton), new PropertyMetadata(false));

        public bool IsShrinked
        {
            get { return (bool)GetValue(IsShrinkedProperty); }
            set { SetValue(IsShrinkedProperty, value); }
        }

        public static readonly DependencyProperty VpnStateProperty =
   DependencyProperty.RegisterAttached("VpnState", typeof(string), typeof(ConnectButton), new PropertyMetadata(null, OnStateChanged));

        public string VpnState
        {
            get { return (string)GetValue(VpnStateProperty); }
            set { SetValue(VpnStateProperty, value); }
        }

        // If you want some sort of callback when the property 
        // value changes, use this
        private static void OnStateChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // The returned task is not awaited, so the change callback returns at once while the
            // pulse carries on.
            OnVpnStateChanged();
        }

        private static ConnectButton LastCreated { get; set; }

        private static async Task OnVpnStateChanged()
        {
            // A ConnectButton must have been constructed before any VpnState change, since both
            // steps read LastCreated.
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            dispatcher.Invoke(() => LastCreated.IsShrinked = true);
            await Task.Delay(400);
            dispatcher.Invoke(() => LastCreated.IsShrinked = false);
        }

        public ConnectButton()
        {
            LastCreated = this;
        }
    }
}
