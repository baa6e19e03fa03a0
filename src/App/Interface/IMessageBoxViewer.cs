/*
 * Contract for a dialog with a title, a message and up to three buttons, returning the response
 * that was chosen.
 */
using System.Windows;
using TalveTro.App.Models;

namespace TalveTro.App.Interface
{
    public interface IMessageBoxViewer
    {
        MessageBoxResponse Show(string title, string message, string primaryButtonText, string secondaryButtonText = null, string tertiaryButtonText = null);
    }
}
