/*
 * Backs the support screen: it switches between an intro view and a question form, opens help
 * pages in the browser, and sends the typed question to the server as a ticket. Typing updates
 * Comment through OnTextChanged, and Comment feeds CanSubmit. SubmitQuery checks CanSubmit, sets
 * IsLoading around the server call, and on success stores the ticket number, shows the details and
 * displays a message box. IsLoading drives both CanEdit and CanSubmit, so while a request is in
 * flight, edits are ignored and a second submit returns early.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using Microsoft.Toolkit.Uwp.Notifications;
using TalveTro.App.Models;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;
using TalveTro.App.UserControls;
using System.Windows.Media;
using TalveTro.Common.Security;

namespace TalveTro.App.ViewModels;

/// <summary>
/// - Support center, you can Ask a question to the customer support and you should get a reply from them
/// - Through this UI, the user can create a ticket in the system where the ticket in Zendesk and submit it to Zendesk system.
/// </summary>
public class SupportViewModel : ConnectionStatus
{
    private IEventAggregator _events;
    private IDialerToServerService _dialerToServerService;

    #region Properties

    private bool _isLoading;

    private bool _IsSupportViewVisible;

    private bool _isShowTicketDetails;

    private string _ticketNumber;

    private string _errorMessage;

    private bool _IsSupportTicketSelected;

    /// <summary>
    /// Starts true and is set back to true on every activation, so the first item is selected
    /// whenever the screen is shown.
    /// </summary>
    private bool _IsFirstItemSelected = true;

    public bool IsFirstItemSelected
    {
        get => _IsFirstItemSelected;
        set
        {
            _IsFirstItemSelected = value;
            NotifyOfPropertyChange("IsFirstItemSelected");
        }
    }
    public bool CanSubmit
    {
        // True only when the trimmed comment is non-empty and no request is running; a comment of
        // only spaces trims to empty and cannot be submitted. Reading it while it is true also
        // hides the ticket details, so once the user types again after a success, the previous
        // ticket number disappears.
        get { if (!string.IsNullOrEmpty(Comment?.Trim()) && !IsLoading) { IsShowTicketDetails = false; return true; } else return false; }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            // CanEdit and CanSubmit are computed from IsLoading, so both are raised here so that
            // bindings re-read them.
            NotifyOfPropertyChange(() => IsLoading);
            NotifyOfPropertyChange(() => CanEdit);
            NotifyOfPropertyChange(() => CanSubmit);
        }
    }

    public bool IsSupportViewVisible
    {
        get => _IsSupportViewVisible;
        set
        {
            _IsSupportViewVisible = value;
            NotifyOfPropertyChange(() => IsSupportViewVisible);
        }
    }

    public void GoToSupport()
    {
        IsSupportViewVisible = true;
        NotifyOfPropertyChange("IsSupportViewVisible");
    }

    public bool CanEdit
    {
        get
        {
            return !IsLoading;
        }
    }

    private string _comment = string.Empty;

    // Ask new question
    public string Comment
    {
        get { return _comment; }
        set
        {
            _comment = value;
            NotifyOfPropertyChange(() => Comment);
            NotifyOfPropertyChange(() => CanSubmit);
        }
    }

    public bool IsShowTicketDetails
    {
        get => _isShowTicketDetails;
        set
        {
            _isShowTicketDetails = value;
            NotifyOfPropertyChange(() => IsShowTicketDetails);
        }
    }

    public string TicketNumber
    {
        get => _ticketNumber;
        set
        {
            _ticketNumber = value;
            NotifyOfPropertyChange(() => TicketNumber);
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            NotifyOfPropertyChange(() => ErrorMessage);
        }
    }

    #endregion

    #region Methods
    public void OnTextChanged(string updatedText)
    {

        // While a request is loading, the new text is dropped and Comment keeps the text that was
        // sent.
        if (CanEdit)
        {
            Comment = updatedText;
        }
        NotifyOfPropertyChange(() => CanSubmit);
    }
    //support ticket status selection
    public void OnSupportTicketChangedClick()
    {
        // Toggles rather than sets, so each click flips the status selection.
        IsSupportTicketSelected = !IsSupportTicketSelected;
        NotifyOfPropertyChange(() => IsSupportTicketSelected);

    }

    //to handle selection of support ticket status
    public bool IsSupportTicketSelected
    {
        get { return _IsSupportTicketSelected; }
        set
        {
            _IsSupportTicketSelected = value;
            NotifyOfPropertyChange(() => IsSupportTicketSelected);
        }
    }

    #endregion

    #region Support Redirection in Browser

    public void OpenFaq()
    {
        RedirectToBrowser(
            "https://vpn.support.example/#faqs");
    }

    public void OpenSupportCenter()
    {
        RedirectToBrowser(
            "https://support.example/Home/Support");
    }
    public void OpenLiveChat()
    {
        RedirectToBrowser(
            "https://support.example/Home/LiveChat?linkId=382");
    }

    #endregion
    #region SubmitSupportTicket
    public async void SubmitQuery()
    {
        try
        {
            // Checks the guard again, so a call made while loading or with a blank comment does
            // nothing.
            if (!CanSubmit) { return; }
            ErrorMessage = "";
            IsLoading = true;

            var response = await _dialerToServerService.CreateTicketInZendesk(Comment, "Support Ticket");

            // Success needs all three conditions: a response, a header code of 200, and a body
            // status equal to success in any letter case, for example Success or SUCCESS.
            if (response is not null && response.header.response_code == 200 && response.body.status.ToLower() == "success")
            {
                TicketNumber = response.body.ticket_id;
                IsShowTicketDetails = true;
                // Clearing the comment after success makes CanSubmit false until a new question is
                // typed.
                Comment = string.Empty;
                IsLoading = false;

                MessageBoxExtended.Show(string.Format(Properties.Resources.SupportTicketCreated, TicketNumber), Properties.Resources.SupportTicketHeading, MessageBoxButton.OK, "", false, "", Properties.Resources.OK, true);
                return;
            }

            // A failed response keeps the comment so the user can resend it; only the error text
            // is set.
            IsLoading = false;
            ErrorMessage = $"TALVETRO is unable to process your request at the moment. Please try again in a moment!";
        }
        catch (Exception ex)
        {
            IsLoading = false;
            // Unlike a failed response, a thrown exception also discards the typed question.
            Comment = string.Empty; // clear the support ticket
            ErrorMessage = $"TALVETRO is unable to process your request at the moment. Please try again in a moment!";
            IsLoading = false;
        }
    }
    #endregion
    #region Intenal Methods
    protected override async void OnActivate()
    {
        // Marks Support as the active tab and clears any dashboard error before resetting the
        // selection.
        AtomModel.ActiveTab = TabScreen.Support;

        // Clear all dashboard warning message for any screen
        await _events.PublishOnUIThreadAsync(new OnErrorMessage { IsError = false });
        IsFirstItemSelected = true;
    }


    protected override void OnViewLoaded(object view)
    {
        base.OnViewLoaded(view);
    }

    /// <summary>
    /// Close the current support screen and go back to left side menu control with support selection
    /// </summary>
    public void BackButton()
    {
        // Get back to support intro screen
        IsSupportViewVisible = false;
    }

    #endregion  



    /// <summary>
    /// Any failure to open the browser is logged as a warning and swallowed, so a broken link never
    /// throws out of the Open methods.
    /// </summary>
    private void RedirectToBrowser(string url)
    {
        try
        {
            SecureProcess.OpenUrl(url);
        }
        catch (Exception ex)
        {
            TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
        }
    }

    public SupportViewModel(IEventAggregator events, IDialerToServerService dialerToServerService)
    {
        DisplayName = "ic_menu_support";
        // The menu icon is looked up in application resources by DisplayName; if that resource is
        // not a DrawingImage, DisplayImage is null.
        DisplayImage = Application.Current.Resources[DisplayName] as DrawingImage;
        DisplayItemName = Properties.Resources.SupportMenuText;
        _events = events;
        AutomationId = "ic_support_menu";
        _dialerToServerService = dialerToServerService;
        NotifyOfPropertyChange(() => CanSubmit);
    }


}
