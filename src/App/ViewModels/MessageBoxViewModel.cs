/*
 * Provides a three-button dialog whose text defaults to the account-expired message. Each button
 * records its choice in MessageBoxResponse and closes the dialog. The primary button closes with
 * true and the other two close with false, so a caller must read MessageBoxResponse to tell the
 * secondary choice from the tertiary one.
 */
using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.App.Properties;

namespace TalveTro.App.ViewModels
{
	public class MessageBoxViewModel : Screen
	{
		public string PrimaryButtonText { get; set; }
		public string SecondaryButtonText { get; set; }
		public string TertiaryButtonText { get; set; }
		public string Title { get; set; }
		public string Message { get; set; }

		/// <summary>
		/// This stays null until a button is pressed, for example when the dialog is closed some
		/// other way. Only code in this assembly can set it.
		/// </summary>
		public MessageBoxResponse? MessageBoxResponse { get; internal set; }

		public MessageBoxViewModel()
		{
			Title = Resources.AccountExpired;
			Message = Resources.AccountExpiredMessage;
			PrimaryButtonText = Resources.RenewNow;
			SecondaryButtonText = Resources.SwitchAccount;
			TertiaryButtonText = Resources.NotNow;
		}
		public void PrimaryButton()
		{
			MessageBoxResponse = Models.MessageBoxResponse.Primary;
			TryClose(true);
		}
		public void SecondaryButton()
		{
			MessageBoxResponse = Models.MessageBoxResponse.Secondary;
			TryClose(false);
		}
		public void TertiaryButton()
		{
			MessageBoxResponse = Models.MessageBoxResponse.Tertiary;
			TryClose(false);
		}
	}
}
