/*
 * Asks the server service for the latest release. When the app is disconnected, it records whether
 * an update is needed and shows the update dialog on the UI thread. A reply counts only when it is
 * non-null, carries response code 200 and has a body; otherwise UpdateType is reset to None. Any
 * exception, from the service call or from parsing the version strings, is logged as a warning and
 * swallowed, so AutoUpdate completes normally.
 */
using TalveTro.App.Models;
using TalveTro.App.Properties;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Contracts;
using TalveTro.Service.Helper;
using System;
using System.Threading.Tasks;

namespace TalveTro.App.ViewModels
{
    public class UpdateViewModel : ConnectionStatus
    {
        private IDialerToServerService _dialerToServerService;

        public UpdateViewModel(IDialerToServerService dialerToServerService)
        {
            _dialerToServerService = dialerToServerService;
        }

        public async Task AutoUpdate(bool isManual = false)
        {
            try
            {
                var forceUpdateReply = await _dialerToServerService.GetForceUpdate();

                if (forceUpdateReply != null && forceUpdateReply.header.response_code == 200 && forceUpdateReply.body != null)
                {
                    // The update counts as forced only when forcedVersion equals 1. Version
                    // compares component by component, so 2.10.0 is newer than 2.9.5.
                    var forced = forceUpdateReply.body.forcedVersion == 1;
                    var liveVersion = new Version(forceUpdateReply.body.version);
                    var currentVersion = new Version(TalveTro.Service.Helper.Common.ProductFileVersion);

                    AtomModel.IsUpdateForced = forced;

                    // While connected, only IsUpdateForced is recorded; UpdateType, the release
                    // URL and the dialog are left as they were.
                    if (AtomModel.IsDisconnected)
                    {
                        AtomModel.IsUpdateForced = forced;

                        AtomModel.IsAutoUpdateEnabled = Settings.Default.AutoUpdate ? "enabled" : "disabled";

                        // The App instance and the update dialog are UI objects, so this block
                        // runs on the application dispatcher and is awaited before AutoUpdate
                        // returns.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var app = System.Windows.Application.Current as App;
                            app.UrlRelease = forceUpdateReply.body.release_note_url;

                            // A newer live version picks the dialog mode: forced gives
                            // UpdateType.Forced and Show(true, ...), otherwise Blocking and
                            // Show(false, ...). When the live version is not newer, UpdateType
                            // ends as None whether or not isManual is set.
                            if (forced && liveVersion > currentVersion)
                            {
                                AtomModel.UpdateType = UpdateType.Forced;
                                UserControls.UpdateBox.Show(true, forceUpdateReply.body.release_note_url, forceUpdateReply.body.version, forceUpdateReply.body.app_binary_url, forceUpdateReply.body.application_hash);
                            }
                            else if (!forced && liveVersion > currentVersion)
                            {
                                AtomModel.UpdateType = UpdateType.Blocking;
                                UserControls.UpdateBox.Show(false, forceUpdateReply.body.release_note_url, forceUpdateReply.body.version, forceUpdateReply.body.app_binary_url, forceUpdateReply.body.application_hash);
                            }
                            else if (isManual && liveVersion <= currentVersion)
                            {
                                AtomModel.UpdateType = UpdateType.None;
                            }
                            else
                            {
                                AtomModel.UpdateType = UpdateType.None;
                            }
                        });
                    }
                }
                else
                {
                    AtomModel.UpdateType = UpdateType.None;
                }
            }
            catch (Exception e)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(e, "Non-fatal exception suppressed");
            }
        }

    }
}
