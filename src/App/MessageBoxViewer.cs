/*
 * Shows a modal message box through the Caliburn window manager, sizes its height from the message
 * length, and returns the button choice that the view model recorded.
 */
using System;
using System.Collections.Generic;
using TalveTro.App.Interface;
using TalveTro.App.Models;
using TalveTro.App.UserControls;
using TalveTro.App.ViewModels;
using Caliburn.Micro;
using System.Windows;

namespace TalveTro.App
{
    public class MessageBoxViewer : IMessageBoxViewer
    {
        public MessageBoxViewer()
        {

        }

        public MessageBoxResponse Show(string title, string message, string primaryButtonText, string secondaryButtonText = null, string tertiaryButtonText = null)
        {
            // Height grows by 20 for each line beyond two, assuming 35 characters a line. A
            // 100-character message needs ceil(2.86) = 3 lines, giving 258 + 20 = 278. A null or
            // empty message, or one of up to 70 characters, stays at 258.
            int maxHeight = 258;
            int numberOfLinesRequired = 0;

            if (message != null)
            {
                float exactLineCount = (float)message.Length / 35;
                numberOfLinesRequired = (int)Math.Ceiling(exactLineCount);

                if (numberOfLinesRequired > 2)
                {
                    int requiredExtraHeight = (numberOfLinesRequired - 2) * 20;

                    maxHeight += requiredExtraHeight;
                }
            }

            IWindowManager windowManager = IoC.Get<IWindowManager>();
            MessageBoxViewModel vm = IoC.Get<MessageBoxViewModel>();
            var dialogSettings = new Dictionary<string, object>()
            {
                {"WindowStyle", WindowStyle.None},
                {"Title", App.AppName},
                {"MaxHeight", maxHeight},
                {"MinHeight", maxHeight},
                {"MaxWidth", 330},
                {"MinWidth", 330},
                {"ShowInTaskbar", false }
            };

            vm.Title = title;
            vm.Message = message;
            vm.PrimaryButtonText = primaryButtonText;
            vm.SecondaryButtonText = secondaryButtonText;
            vm.TertiaryButtonText = tertiaryButtonText;

            windowManager.ShowDialog(vm, null, dialogSettings);
            // ShowDialog blocks until the window closes; if no button set a response, the default
            // value of MessageBoxResponse is returned.
            return vm.MessageBoxResponse.GetValueOrDefault();
        }
    }
}
