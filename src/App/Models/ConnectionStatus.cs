/*
 * Keeps the app's VPN connection state in static, bindable properties, plus a few per-instance
 * view properties, and turns status reports into the country, city, flag and IP shown on the
 * dashboard. Each static setter stores its backing field and then calls
 * NotifyStaticPropertyChanged for itself and for every derived read-only property whose getter
 * reads it, so bindings re-read the new values. CurrentStatus, IsConnected, IsConnecting and
 * ConnectedTo form the core state, and ShowConnection gates IsConnected and IsConnecting through
 * ConnectedTo. SetCountryCityFlag takes a StatusModel, resolves its country and city against
 * DashboardLocationHelper and the AtomModel lists, fills the location fields and, when connected,
 * pushes the result to the dashboard through SyncDashboardFromConnectionStatus. Instance members
 * notify through Caliburn's NotifyOfPropertyChange instead, and ClearStatus resets the static
 * display fields between sessions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TalveTro.Entity.Enums;
using Action = System.Action;
using TalveTro.Entity.Models;
using TalveTro.App.Interface;
using TalveTro.Common;
using TalveTro.App.Properties;
using System.Windows.Threading;
using System.Linq;
using System.Timers;
using TalveTro.Entity.Models.DTO;
using Microsoft.Web.WebView2.Core;
using TalveTro.Common.Logging;
using MessageBox = TalveTro.App.UserControls.MessageBoxExtended;
using MessageBoxButton = System.Windows.MessageBoxButton;
using TalveTro.App.Helper;
using Application = System.Windows.Application;

namespace TalveTro.App.Models
{
	public class
		ConnectionStatus : Caliburn.Micro.Screen
	{

		/// <summary>
		/// The app starts in the disconnected text. The CurrentStatus setter compares values
		/// against the Resources strings, so a status must come from those resources to reach its
		/// branch.
		/// </summary>
		private static string _currentStatus = Resources.ConnectionStatusDisconnected;
		private static bool _isConnected = false;
		private static bool _enableFastestServer = true;
		private static bool _showFetchingMessage = false;
		private static bool _isConnecting = false;

		/// <summary>
		/// Maps continent names to map points and is read only through CurrentContinentCoordinate.
		/// Indexing with a name that is not a key throws KeyNotFoundException. Two of the keys hold
		/// the same point.
		/// </summary>
		private static Dictionary<string, Point> ContinentCoordinates = new Dictionary<string, Point>
		{
			{ "South America", new Point(265, 130) },
			{ "North America", new Point(235, 45) },
			{ "Africa", new Point(350, 110) },
			{ "Europe", new Point(338, 60) },
			{ "Asia", new Point(400, 62) },
			{ "Autrailia", new Point(450, 145) },
			{ "Oceania", new Point(450, 145) }
		};

		protected const int _MAX_PF_ATTEMPTS_COUNT = 3;

		/// <summary>
		/// Static timer assigned by other code. ClearStatus stops it when it is set but leaves the
		/// reference in place.
		/// </summary>
		public static Timer DurationTimer { get; set; }

		/// <summary>
		/// The setter stores the text, adjusts the status message, loader, fastest-server and
		/// fetching flags for the matching status, and then notifies every dependent property.
		/// Notifications go out even when the new value equals the old one.
		/// </summary>
		public static string CurrentStatus
		{
			get { return _currentStatus; }

			set
			{
				_currentStatus = value;
				// Connecting hides the message and loader. Their getters also return false during
				// Connecting, whatever value is stored.
				if (value == Resources.ConnectionStatusConnecting)
				{
					IsDisplayStatusMessage = false;
					IsDisplayStatusLoader = false;
					EnableFastestServer = true;
					ShowFetchingMessage = false;
					// The EnableFastestServer and ShowFetchingMessage setters already notify
					// themselves, so these calls raise a second event for the same name.
					NotifyStaticPropertyChanged("ShowFetchingMessage");
					NotifyStaticPropertyChanged("EnableFastestServer");
				}
				else if (value == Resources.ConnectionStatusDisconnecting)
				{
					// Disconnecting shows the message, the loader and the fetching text, and
					// re-enables the fastest-server option.
					IsDisplayStatusMessage = true;
					IsDisplayStatusLoader = true;
					ShowFetchingMessage = true;
					NotifyStaticPropertyChanged("ShowFetchingMessage");
					EnableFastestServer = true;
					NotifyStaticPropertyChanged("EnableFastestServer");
				}
				else if (value == Resources.ConnectionStatusConnected)
				{
					// On Connected, the recent-connection label is refreshed first, because the
					// RecentlyConnectedName getter can fill ConnectedCountry when it is read. The
					// fastest-server option is then turned off while the session lasts.
					NotifyStaticPropertyChanged("RecentlyConnectedName");
					NotifyStaticPropertyChanged("ShowRecentlyConnected");
					EnableFastestServer = false;
					NotifyStaticPropertyChanged("EnableFastestServer");
				}
				else
				{
					// Any other text, such as the disconnected status, re-enables fastest server
					// and hides the fetching message.
					EnableFastestServer = true;
					NotifyStaticPropertyChanged("EnableFastestServer");
					ShowFetchingMessage = false;
					NotifyStaticPropertyChanged("ShowFetchingMessage");
				}


				// The getters of these names read CurrentStatus or the connection flags, and each
				// one computes its value when a handler reads it. The order of these calls
				// therefore does not change what bindings see.
				NotifyStaticPropertyChanged("IsDisplayStatusMessage");
				NotifyStaticPropertyChanged("IsDisplayStatusLoader");
				NotifyStaticPropertyChanged("CurrentStatus");
				NotifyStaticPropertyChanged("DisplayStatus");
				NotifyStaticPropertyChanged("IsDisconnected");
				NotifyStaticPropertyChanged("ShowConnection");
				NotifyStaticPropertyChanged("IsConnecting");
				NotifyStaticPropertyChanged("IsConnected");
				NotifyStaticPropertyChanged("HideConnection");
				NotifyStaticPropertyChanged("IsFastestServerAvailable");
				NotifyStaticPropertyChanged("HideFavoriteButton");
				NotifyStaticPropertyChanged("IsDisplayRecommendedLabel");
				NotifyStaticPropertyChanged("ShowReferalText");

			}
		}

		/// <summary>
		/// Compares against the literal words "Connecting" and "Disconnecting" rather than the
		/// resource strings, and adds an ellipsis only on an exact match. For example, "Connecting"
		/// becomes "Connecting...", while any other text is returned unchanged.
		/// </summary>
		public static string DisplayStatus
		{
			get
			{
				if (CurrentStatus == "Connecting" || CurrentStatus == "Disconnecting")
				{
					return CurrentStatus + "...";
				}

				return CurrentStatus;
			}
		}

		/// <summary>
		/// These parts of the connected duration are plain auto-properties and raise no change
		/// events.
		/// </summary>
		public static int ConnectedSeconds { get; set; }
		public static int ConnectedMinutes { get; set; }
		public static int ConnectedHours { get; set; }
		public static int ConnectedDays { get; set; }

		public static bool IsConnected
		{
			// Combines the stored flag with ShowConnection. When ConnectedTo is
			// DedicatedIPLocation, this reads false even if the stored flag is true.
			get { return _isConnected&&ShowConnection; }

			set
			{
				_isConnected = value;
				// Persists the flag to Settings.Default. If Save throws, the exception is logged
				// as a warning and swallowed, so the pause reset and the notifications still
				// happen.
				Settings.Default.IsConnected = value;
				if (!_isConnected)
				{
					// Leaving the connected state always clears the pause flag.
					IsPaused = false;
				}

				// The speed-test ring shown during a connection is turned on only for a true value
				// while network analysis is enabled. Every other case turns it off.
				if (value && AtomModel.IsEnableNetworkAnalysis == true)
				{
					ShowSpeedTestProgressRingDuringConnection = true;
				}
				else
				{
					ShowSpeedTestProgressRingDuringConnection = false;
				}

				try
				{
					Settings.Default.Save();
				}
				catch (Exception ex)
				{
					DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
				}

				NotifyStaticPropertyChanged("IsConnected");
				NotifyStaticPropertyChanged("ShowSessionRating");
				NotifyStaticPropertyChanged("ShowSessionRatingSubmitted");
				NotifyStaticPropertyChanged("ShowSessionRatingBox");
				NotifyStaticPropertyChanged("IsDisconnected");
				NotifyStaticPropertyChanged("ShowStatus");
				NotifyStaticPropertyChanged("ShowConnection");
				NotifyStaticPropertyChanged("HideConnection");
				NotifyStaticPropertyChanged("IsDisplayRecommendedLabel");
				NotifyStaticPropertyChanged("ShowReferalText");
				NotifyStaticPropertyChanged("IsShowChangeServer");
				NotifyStaticPropertyChanged("VpnState");
				NotifyStaticPropertyChanged("HeadingServer");
				NotifyStaticPropertyChanged("IsPaused");
			}
		}

		/// <summary>
		/// The member names become the text of VpnState through ToString.
		/// </summary>
		private enum ConnectionState
		{
			Disconnected,
			Connecting,
			Connected
		}

		public static string VpnState
		{
			get
			{
				ConnectionState state;
				// Connected is checked before Connecting. Both flags carry the ShowConnection
				// gate, so a hidden connection type reports "Disconnected".
				if (IsConnected)
				{
					state = ConnectionState.Connected;
				}
				else if (IsConnecting)
				{
					state = ConnectionState.Connecting;
				}
				else
				{
					state = ConnectionState.Disconnected;
				}

				return state.ToString();
			}
		}

		public static bool IsConnectButtonEnabled
		{
			// The connect button is disabled for as long as IsConnecting reads true.
			get { return !IsConnecting; }
		}

		public static bool EnableFastestServer
		{
			get { return _enableFastestServer; }
			set
			{
				_enableFastestServer = value;
				NotifyStaticPropertyChanged("EnableFastestServer");
			}
		}

		public static bool ShowFetchingMessage
		{
			get { return _showFetchingMessage; }
			set
			{
				_showFetchingMessage = value;
				NotifyStaticPropertyChanged("ShowFetchingMessage");
			}
		}

		public static bool IsConnecting
		{
			get
			{
				// Uses the same ShowConnection gate as IsConnected, so a hidden ConnectedTo value
				// also reads as not connecting.
				return _isConnecting && ShowConnection;
			}

			set
			{

				// Only the stored flag changes here. The listed names cover every getter that
				// reads IsConnecting, directly or through IsDisconnected, ShowStatus and VpnState.
				_isConnecting = value;
				NotifyStaticPropertyChanged("IsConnecting");
				NotifyStaticPropertyChanged("IsDisconnected");
				NotifyStaticPropertyChanged("ShowStatus");
				NotifyStaticPropertyChanged("ShowConnection");
				NotifyStaticPropertyChanged("HideConnection");
				NotifyStaticPropertyChanged("IsDisplayRecommendedLabel");
				NotifyStaticPropertyChanged("ShowReferalText");
				NotifyStaticPropertyChanged("VpnState");
				NotifyStaticPropertyChanged("IsConnectButtonEnabled");
				NotifyStaticPropertyChanged("HeadingServer");
			}
		}

		public static bool IsDisconnected
		{
			// True when neither gated flag is set, which also covers a connection whose
			// ConnectedTo type is hidden by ShowConnection.
			get { return !IsConnected && !IsConnecting; }
		}

		public static bool ShowStatus
		{
			get { return IsConnecting || IsConnected; }
		}

		public static bool ShowReferalText
		{
			get
			{
				// IsDisconnected already excludes connecting, so the result is false whenever
				// IsConnecting is true and true in every other case.
				if ((IsDisconnected || IsConnected))
				{
					if (!IsConnecting)
					{
						return true;
					}
				}

				return false;
			}

		}

		public static string HeadingServer
		{
			// While connecting, the heading names the selected server; otherwise it names the
			// fastest server.
			get { return IsConnecting ? Resources.HeadingSelectedServer : Resources.HeadingFastestServer; }
		}

		public static bool IsShowChangeServer
		{
			get
			{
				// The null-conditional ToLower yields null for a null protocol, and null never
				// equals the WireGuard slug. A missing protocol therefore does not hide the
				// change-server option; only the WireGuard location flow or the WireGuard protocol
				// does.
				return IsConnected && AtomModel.connectingFrom != ConnectingFrom.WireGuardLocation &&
					   AtomModel.SelectedProtocol?.ToLower() != Common.ProtocolSlugs.WireGuard;
						
			}
		}

		/// <summary>
		/// WPF binds to static properties by listening to a static event of this name and
		/// signature. Raising it with a property name makes bindings re-read that static property.
		/// </summary>
		public static event EventHandler<System.ComponentModel.PropertyChangedEventArgs> StaticPropertyChanged;

		/// <summary>
		/// Raises StaticPropertyChanged on the UI thread. When there is no Application, or the
		/// caller is already on the dispatcher thread, handlers run at once. Otherwise the call is
		/// queued with BeginInvoke, so handlers run later and read whatever state exists at that
		/// point.
		/// </summary>
		private static void NotifyStaticPropertyChanged(string propertyName)
		{
			var dispatcher = Application.Current?.Dispatcher;

			void RaiseChanged()
			{
				StaticPropertyChanged?.Invoke(null, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}

			if (dispatcher == null || dispatcher.CheckAccess())
			{
				RaiseChanged();
			}
			else
			{
				dispatcher.BeginInvoke((Action)RaiseChanged);
			}
		}

		private static string _country;
		public static string Country
		{
			get { return _country; }
			set
			{
				_country = value;
				// CityCountryName, HasCities and P2P are notified as well. P2P's getter reads
				// Country, and bindings on the other two are refreshed together with the country.
				NotifyStaticPropertyChanged("CityCountryName");
				NotifyStaticPropertyChanged("HasCities");
				NotifyStaticPropertyChanged("Country");
				NotifyStaticPropertyChanged("P2P");
			}
		}
		private static bool _IsNotCity;

		public static bool IsNotCity
		{
			get { return _IsNotCity; }
			set
			{
				_IsNotCity = value;
				NotifyStaticPropertyChanged("IsNotCity");
			}
		}

		private static bool _IsFavorite;

		public static bool IsFavorite
		{
			get { return _IsFavorite; }
			set
			{
				_IsFavorite = value;
				NotifyStaticPropertyChanged("IsFavorite");
			}
		}
		private static bool _IsDedicated;

		public static bool IsDedicated
		{
			get { return _IsDedicated; }
			set
			{
				// IPType and IsIPTypeClickable are derived only from this flag, so they are
				// notified here.
				_IsDedicated = value;
				NotifyStaticPropertyChanged("IsDedicated");
				NotifyStaticPropertyChanged("IPType");
				NotifyStaticPropertyChanged("IsIPTypeClickable");
			}
		}

		private static string _city;

		public static string City
		{
			get { return _city; }
			set
			{
				_city = value;
				NotifyStaticPropertyChanged("City");
			}
		}

		private static string _CityCountryName;

		public static string CityCountryName
		{
			get { return _CityCountryName; }
			set
			{
				_CityCountryName = value;
				NotifyStaticPropertyChanged("HasCities");
				NotifyStaticPropertyChanged("Country");
				NotifyStaticPropertyChanged("CityCountryName");
				NotifyStaticPropertyChanged("P2P");
			}
		}

		private static bool _hasCities;

		public static bool HasCities
		{
			get { return _hasCities; }
			set
			{
				_hasCities = value;
				NotifyStaticPropertyChanged("HasCities");
				NotifyStaticPropertyChanged("Country");
				NotifyStaticPropertyChanged("P2P");
			}
		}

		private static string _displaycity;

		public static string DisplayCity
		{
			get { return _displaycity; }
			set
			{
				_displaycity = value;
				NotifyStaticPropertyChanged("DisplayCity");
			}
		}

		private static string _heading;

		public static string Heading
		{
			get { return _heading; }
			set
			{
				_heading = value;
				NotifyStaticPropertyChanged("Heading");
			}
		}

		private static string _ip;

		public static string Ip
		{
			// An empty stored value reads back as "Fetching...". Whitespace-only input, such as "
			// ", is stored as empty and therefore also reads back as "Fetching...". Other input is
			// stored trimmed.
			get { return string.IsNullOrEmpty(_ip) ? "Fetching..." : _ip; }
			set
			{
				_ip = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
				NotifyStaticPropertyChanged("Ip");
			}
		}

		private static double _bytesReceived;

		public static double BytesReceived
		{
			get { return _bytesReceived; }
			set
			{
				_bytesReceived = value;
				NotifyStaticPropertyChanged("BytesReceived");
			}
		}

		private static double _bytesSent;

		public static double BytesSent
		{
			get { return _bytesSent; }
			set
			{
				_bytesSent = value;
				NotifyStaticPropertyChanged("BytesSent");
			}
		}

		private static string _MeasureUnitRcv;

		public static string MeasureUnitRcv
		{
			get { return _MeasureUnitRcv; }
			set
			{
				// A null unit is stored as an empty string, so bindings never receive null.
				_MeasureUnitRcv = value ?? string.Empty;
				NotifyStaticPropertyChanged("MeasureUnitRcv");
			}
		}

		private static string _MeasureUnitSent;

		public static string MeasureUnitSent
		{
			get { return _MeasureUnitSent; }
			set
			{
				_MeasureUnitSent = value ?? string.Empty;
				NotifyStaticPropertyChanged("MeasureUnitSent");
			}
		}

		private static bool _isCancelAllowed;

		public static bool IsCancelAllowed
		{
			get { return _isCancelAllowed; }
			set
			{
				_isCancelAllowed = value;
				NotifyStaticPropertyChanged("IsCancelAllowed");
				NotifyStaticPropertyChanged("CancelButtonToolTip");
			}
		}

		public static string CancelButtonToolTip
		{
			// The tooltip follows IsCancelAllowed, which is why that setter also notifies this
			// name.
			get { return IsCancelAllowed ? Resources.CancelConnection : Resources.CannotCancelConnection; }
		}

		private static string _flag;

		public static string Flag
		{
			get { return _flag; }
			set
			{
				_flag = value;
				NotifyStaticPropertyChanged("Flag");
			}
		}

		private static string _continent;

		public static string Continent
		{
			get { return _continent; }
			set
			{
				_continent = value;
				NotifyStaticPropertyChanged("Continent");
			}
		}

		private static Point _connectingContinentCoordinate;

		public static Point ConnectingContinentCoordinate
		{
			get { return _connectingContinentCoordinate; }
			set
			{
				_connectingContinentCoordinate = value;
				NotifyStaticPropertyChanged("ConnectingContinentCoordinate");
			}
		}

		public static Point CurrentContinentCoordinate
		{
			// Looks up ContinentCoordinates by CurrentLocation. The CurrentLocation getter returns
			// "Asia", so this yields the Asia entry.
			get { return ContinentCoordinates[CurrentLocation]; }
		}

		private static string _currentLocation;

		public static string CurrentLocation
		{
			get { return "Asia"; }
			set
			{
				_currentLocation = value;
				NotifyStaticPropertyChanged("CurrentLocation");
			}
		}

		private static int _flagBorder;

		public static int FlagBorder
		{
			get { return _flagBorder; }
			set
			{
				_flagBorder = value;
				NotifyStaticPropertyChanged("FlagBorder");
			}
		}

		private static string _duration;

		public static string Duration
		{
			get { return _duration; }
			set
			{
				_duration = value ?? string.Empty;
				NotifyStaticPropertyChanged("Duration");
			}
		}

		private static string _noInternetMessage;

		public static string NoInternetMessage
		{
			get { return _noInternetMessage; }
			set
			{
				_noInternetMessage = value;
				NotifyStaticPropertyChanged("NoInternetMessage");
			}
		}

		private static ConnectedTo _connectedTo;

		public static ConnectedTo ConnectedTo
		{
			get { return _connectedTo; }
			set
			{
				// ConnectedTo decides ShowConnection, which gates IsConnected and IsConnecting, so
				// every property derived from those flags is notified here.
				_connectedTo = value;
				NotifyStaticPropertyChanged("ConnectedTo");
				NotifyStaticPropertyChanged("IsDisconnected");
				NotifyStaticPropertyChanged("IsConnected");
				NotifyStaticPropertyChanged("IsConnecting");
				NotifyStaticPropertyChanged("ShowStatus");
				NotifyStaticPropertyChanged("ShowConnection");
				NotifyStaticPropertyChanged("HideConnection");
				NotifyStaticPropertyChanged("IsDisplayRecommendedLabel");
				NotifyStaticPropertyChanged("ShowReferalText");
			}
		}

		public static bool ShowConnection
		{
			get
			{
				// Country, city and no connection type count as shown. Any other ConnectedTo
				// value, such as DedicatedIPLocation, hides the connection and makes IsConnected
				// and IsConnecting read false.
				return ConnectedTo == ConnectedTo.CountryLocation || ConnectedTo == ConnectedTo.CityLocation ||
					   ConnectedTo == ConnectedTo.None;
			}
		}

		public static bool HideConnection
		{
			get { return !ShowConnection; }
		}

		private static LocationModel _recentlyConnected;

		public static LocationModel RecentlyConnected
		{
			get { return _recentlyConnected; }
			set
			{
				// Besides its own name, this notifies the name, visibility and protocol-support
				// properties, because each of their getters reads RecentlyConnected.
				_recentlyConnected = value;
				NotifyStaticPropertyChanged("RecentlyConnected");
				NotifyStaticPropertyChanged("RecentlyConnectedName");
				NotifyStaticPropertyChanged("ShowRecentlyConnected");
				NotifyStaticPropertyChanged("ShowFastConnection");
				NotifyStaticPropertyChanged("RecentlyConnectedSupportedStatus");
			}
		}

		/// <summary>
		/// These are plain auto-properties with no notification. RecentlyConnectedName reads both
		/// and may write ConnectedCountry.
		/// </summary>
		public static string LastConnected { get; set; }
		public static string ConnectedCountry { get; set; }

		private static bool _isPaused;

		public static bool IsPaused
		{
			get { return _isPaused; }
			set
			{
				_isPaused = value;
				NotifyStaticPropertyChanged("IsPaused");
			}
		}

		public static string RecentlyConnectedName
		{
			get
			{
				// Reading this getter can write ConnectedCountry. When ConnectedCountry is empty,
				// it is filled once from RecentlyConnected.Name, unless that name equals
				// LastConnected. For example, with an empty ConnectedCountry, a recent name of
				// "Spain" and a LastConnected of "France", it stores and returns "Spain". If
				// LastConnected were "Spain", it would return "".
				if (string.IsNullOrEmpty(ConnectedCountry) && RecentlyConnected != null
					&& RecentlyConnected.Name != LastConnected)
				{
					ConnectedCountry = RecentlyConnected.Name;
				}

				return string.IsNullOrEmpty(ConnectedCountry) ? "" : ConnectedCountry;
			}
		}

		public static bool? RecentlyConnectedSupportedStatus
		{
			get { return RecentlyConnected?.ProtocolSupported; }
		}

		public static Visibility ShowRecentlyConnected
		{
			// Uses Hidden rather than Collapsed, so the element keeps its layout space.
			// ShowFastConnection below is its exact opposite.
			get { return string.IsNullOrWhiteSpace(RecentlyConnectedName) ? Visibility.Hidden : Visibility.Visible; }
		}

		public static Visibility ShowFastConnection
		{
			get { return string.IsNullOrWhiteSpace(RecentlyConnectedName) ? Visibility.Visible : Visibility.Hidden; }
		}

		private static bool _isSessionRate = false;

		public static bool IsSessionRate
		{
			get { return _isSessionRate; }
			set
			{
				// ShowSessionRating and ShowSessionRatingSubmitted both read this flag, so both
				// are notified.
				_isSessionRate = value;
				NotifyStaticPropertyChanged("IsSessionRate");
				NotifyStaticPropertyChanged("ShowSessionRating");
				NotifyStaticPropertyChanged("ShowSessionRatingSubmitted");
			}
		}

		public static bool ShowSessionRating
		{
			// Offered only while connected and before a rating is given. ShowSessionRatingBox uses
			// the same condition.
			get { return !IsSessionRate && IsConnected; }
		}

		private static bool _showSessionRatingSubmittedTimerStarted = false;

		public static bool ShowSessionRatingSubmittedTimerStarted
		{
			get { return _showSessionRatingSubmittedTimerStarted; }
			set
			{
				// Turning the flag off notifies the rating box as well, so the box can return once
				// the submitted note is hidden.
				_showSessionRatingSubmittedTimerStarted = value;
				NotifyStaticPropertyChanged("ShowSessionRatingSubmitted");

				// If we are hiding Session Rating Submitted tab
				if (!value)
				{
					// Show Session Rating box
					NotifyStaticPropertyChanged("ShowSessionRatingBox");
				}
			}
		}

		public static bool ShowSessionRatingSubmitted
		{
			// All three must hold: a rating was given, the session is connected and the submitted
			// timer has started.
			get { return IsSessionRate && IsConnected && ShowSessionRatingSubmittedTimerStarted; }
		}

		public static bool ShowSessionRatingBox
		{
			get { return !IsSessionRate && IsConnected; }
		}

		private static string _selectedProtocol;

		public static string SelectedProtocol
		{
			get { return _selectedProtocol; }
			set
			{
				// The caption, the TCP/UDP check and the flyout height all depend on the protocol,
				// so they are notified with it.
				_selectedProtocol = value;
				NotifyStaticPropertyChanged("SelectedProtocol");
				NotifyStaticPropertyChanged("SelectedProtocolCaption");
				NotifyStaticPropertyChanged("IsTCPUDP");
				NotifyStaticPropertyChanged("FlyoutHeight");

			}
		}

		public static bool IsTCPUDP
		{
			get
			{
				// Requires a non-null SelectedProtocol, because ToLower is called on it directly.
				// Lowercasing makes the match case-insensitive, so "TCP" and "udp" both return
				// true.
				return SelectedProtocol.ToLower().Equals("tcp") || SelectedProtocol.ToLower().Equals("udp");
			}
		}

		public static int FlyoutHeight
		{
			get
			{
				if (IsTCPUDP)
				{
					// The flyout is 350 for TCP or UDP and 300 for any other protocol.
					return 350;
				}
				else
				{
					return 300;
				}

			}
		}

		private static string _obfuscation;

		public static string Obfuscation
		{
			get { return _obfuscation; }
			set
			{
				_obfuscation = value;
				NotifyStaticPropertyChanged("Obfuscation");
			}
		}

        public static string P2P
        {
            get
            {
                bool p2pEnabled = false;

                // Matches the country by name, ignoring case. Any confirms that a match exists,
                // then FirstOrDefault fetches it, so the country list is scanned twice. The result
                // is "Enabled" only when the matched country has IsP2P set.
                if (!string.IsNullOrEmpty(Country) && AtomModel.Countries.Any(x => x.Name.ToLower() == Country.ToLower()))
                {
                    p2pEnabled = AtomModel.Countries.FirstOrDefault(x => x.Name.ToLower() == Country.ToLower())?.IsP2P ?? false;
                }

                return p2pEnabled ? "Enabled" : "Disabled";
            }
        }

        public static string SelectedProtocolCaption
		{
			get
			{
				// Null and empty both produce no caption. The first two comparisons test the same
				// empty value.
				if (SelectedProtocol == string.Empty || SelectedProtocol == "" || SelectedProtocol == null)
				{
					return "";
				}
				return "Connected Protocol :  ";
			}
		}

		public static string IPType
		{
			get
			{
				return IsDedicated ? Resources.IPTypeDedicated : Resources.IPTypeShared;
			}
		}

		public static bool IsIPTypeClickable
		{
			get
			{
				if (IsDedicated)
				{
					return false;
				}

				return true;
			}
		}

		public static bool IsDedicatedSubscribed
		{
			get
			{
				// True when any active add-on slug contains the text "dedicated_ip". A null
				// profile, body or add-on list makes the chain null, which is not equal to true,
				// so the result is false.
				return AtomModel.Profile?.body?.ActiveAddons?.Any(x => !string.IsNullOrWhiteSpace(x.Slug)
							&& x.Slug.Contains("dedicated_ip")) == true;
			}
		}

		private static string _iksEnabled;

		public static string IKSEnabled
		{
			get { return _iksEnabled; }
			set
			{
				_iksEnabled = value;
				NotifyStaticPropertyChanged("IKSEnabled");
			}
		}

		private static string _isQuantumResistantServer;

		public static string IsQuantumResistantServer
		{
			get { return _isQuantumResistantServer; }
			set
			{
				_isQuantumResistantServer = value;
				NotifyStaticPropertyChanged("IsQuantumResistantServer");
			}
		}

		/// <summary>
		/// Loaded from the user settings when the type initialises. The setter writes the value
		/// back and saves the settings on every assignment. IsFeedbackGiven and IsFriendReffered
		/// below follow the same pattern.
		/// </summary>
		private static int _doAchieved = Common.UserSettings.IsDoAchieved;

		public static int DoAchieved
		{
			get => _doAchieved;
			set
			{
				_doAchieved = value;
				Common.UserSettings.IsDoAchieved = value;
				Common.SaveSettings(true);
				NotifyStaticPropertyChanged("DoAchieved");
			}
		}

		private static string _ratingText;

		public static string RatingText
		{
			get { return _ratingText; }
			set
			{
				_ratingText = value;
				NotifyStaticPropertyChanged("RatingText");
			}
		}

		private static bool _isFeedbackGiven = Common.UserSettings.IsFeedbackGiven;

		public static bool IsFeedbackGiven
		{
			get => _isFeedbackGiven;
			set
			{
				_isFeedbackGiven = value;
				Common.UserSettings.IsFeedbackGiven = value;
				Common.SaveSettings(true);
				NotifyStaticPropertyChanged("IsFeedbackGiven");
			}
		}
		private static bool _isFriendReffered = Common.UserSettings.IsFriendReffered;

		public static bool IsFriendReffered
		{
			get => _isFriendReffered;
			set
			{
				_isFriendReffered = value;
				Common.UserSettings.IsFriendReffered = value;
				Common.SaveSettings(true);
				NotifyStaticPropertyChanged("IsFriendReffered");
			}
		}
		private static string _splitEnabled;

		public static string SplitEnabled
		{
			get { return _splitEnabled; }
			set
			{
				_splitEnabled = value;
				NotifyStaticPropertyChanged("SplitEnabled");
			}
		}

		private static bool _flyoutIsOpen = false;

		public static bool FlyoutIsOpen
		{
			get { return _flyoutIsOpen; }
			set
			{
				// Returns early when the value is unchanged, so repeated assignments raise no
				// extra change events.
				if (value.Equals(_flyoutIsOpen))
				{
					return;
				}

				_flyoutIsOpen = value;
				NotifyStaticPropertyChanged("FlyoutIsOpen");
			}
		}


		/// <summary>
		/// The feedback flyout starts open, unlike the main flyout.
		/// </summary>
		private static bool _feedbackflyoutIsOpen = true;

		public static bool FeedbackFlyoutIsOpen
		{
			get { return _feedbackflyoutIsOpen; }
			set
			{
				if (value.Equals(_feedbackflyoutIsOpen))
				{
					return;
				}

				_feedbackflyoutIsOpen = value;
				NotifyStaticPropertyChanged("FeedbackFlyoutIsOpen");
			}
		}

		private bool _IsDisplayPortsLoader = true;

		public bool IsDisplayPortsLoader
		{
			get { return _IsDisplayPortsLoader; }
			set
			{
				_IsDisplayPortsLoader = value;
				// Keeps the ports control clickable only while its loader is hidden. Until this
				// setter first runs, both fields keep their initial values.
				IsEnablePortsClickable = !value;
				NotifyOfPropertyChange(() => IsDisplayPortsLoader);
			}
		}

		private bool _IsEnablePortsClickable;

		public bool IsEnablePortsClickable
		{
			get { return _IsEnablePortsClickable; }
			set
			{
				_IsEnablePortsClickable = value;
				NotifyOfPropertyChange(() => IsEnablePortsClickable);
			}
		}

		private bool _IsDisplaySpeedMeasurmentLoader = true;

		public bool IsDisplaySpeedMeasurmentLoader
		{
			get { return _IsDisplaySpeedMeasurmentLoader; }
			set
			{
				_IsDisplaySpeedMeasurmentLoader = value;
				NotifyOfPropertyChange(() => IsDisplaySpeedMeasurmentLoader);
			}
		}

		private string _downloadSpeedInMBs;

		public string DownloadSpeedInMBs
		{
			get { return _downloadSpeedInMBs; }
			set
			{
				_downloadSpeedInMBs = value;
				NotifyOfPropertyChange(() => DownloadSpeedInMBs);
			}
		}

		private string _uploadSpeedInMBs;

		public string UploadSpeedInMBs
		{
			get { return _uploadSpeedInMBs; }
			set
			{
				_uploadSpeedInMBs = value;
				NotifyOfPropertyChange(() => UploadSpeedInMBs);
			}
		}

		/// <summary>
		/// Resets the location, traffic, protocol and message fields shown for a session, and each
		/// setter raises its own notifications. CurrentStatus, IsConnected and IsConnecting are
		/// left unchanged, and so are the recent-connection fields.
		/// </summary>
		public static void ClearStatus()
		{
			Country = string.Empty;
			DisplayCity = string.Empty;
			IsNotCity = true;
			// Empty input makes Ip read back as "Fetching..." until a new address is set.
			Ip = string.Empty;
			City = string.Empty;
			Flag = string.Empty;
			FlagBorder = 0;
			Heading = string.Empty;
			IsSessionRate = false;
			AtomModel.ShowCancelButton = false;
			AtomModel.ServerIP = string.Empty;
			AtomModel.ServerAddress = string.Empty;
			AtomModel.DialedProtocol = string.Empty;
			Duration = string.Empty;
			BytesReceived = 0;
			BytesSent = 0;
			MeasureUnitRcv = "KB";
			MeasureUnitSent = "KB";
			IKSEnabled = string.Empty;
			// The protocol goes back to the default slug of a freshly created ProtocolModel.
			SelectedProtocol = new ProtocolModel().ProtocolSlug;
			Obfuscation = string.Empty;
			FlyoutIsOpen = false;
			IsDisplayStatusMessage = false;
			IsDisplayStatusLoader = false;
			Common.UtcError = null;

			if (DurationTimer != null)
			{
				DurationTimer.Stop();
			}
		}

		public void SetFavoriteIcon(StatusModel currentStatus)
		{
			// Creates the shared favourites list on first use, so the lookups below never run
			// against null.
			if (Common.lstFavoriteLocation == null)
			{
				Common.lstFavoriteLocation = new List<LocationModel>();
			}

			// Country flows match favourites by the reported country and the city flow by the
			// reported city, using exact, case-sensitive name comparison. Any other flow leaves
			// IsFavorite as it was.
			if (AtomModel.connectingFrom == ConnectingFrom.CountryLocation || AtomModel.connectingFrom == ConnectingFrom.CountryRecentLocation)
			{
				IsFavorite = Common.lstFavoriteLocation.Any(x => x.Name == currentStatus.Country);
			}
			else if (AtomModel.connectingFrom == ConnectingFrom.CityLocation)
			{
				IsFavorite = Common.lstFavoriteLocation.Any(x => x.Name == currentStatus.City);
			}
		}

        public void SetCountryCityFlag(StatusModel currentStatus)
        {
            // There are three cases. The first is disconnected with no country, which clears the
            // location and may show a fetching message. The second is connected with no country or
            // city and no IP update, which shows a fetching-location message. The third resolves
            // the country, city and flag from the reported values and the connection context.
            if (string.IsNullOrEmpty(currentStatus.Country) && currentStatus.CurrentStatus == Entity.Enums.CurrentStatus.Disconnected)
            {
                Country = string.Empty;
                City = string.Empty;
                DisplayCity = String.Empty;
                IsNotCity = true;
                Flag = string.Empty;
                FlagBorder = 0;
                // Only while the fastest server is being fetched are the message and loader shown
                // and the fastest-server option marked unavailable.
                if (currentStatus.IsFetchingFastestServer == true)
                {
                    StatusMessage = Resources.FetchingRecommendedServer;
                    IsDisplayStatusMessage = true;
                    IsDisplayStatusLoader = true;
                    IsFastestServerAvailable = false;
                }
                else
                {
                    IsDisplayStatusMessage = false;
                    IsDisplayStatusLoader = false;
                }
            }
            else if (string.IsNullOrEmpty(currentStatus.Country) && string.IsNullOrEmpty(currentStatus.City) && currentStatus.CurrentStatus == Entity.Enums.CurrentStatus.Connected && currentStatus.IsIpUpdate == false)
            {
                // The engine reports a connection before it reports a location, so the dashboard
                // shows the fetching-location text and loader until a later status carries names.
                StatusMessage = Resources.FetchingLocationlbl;
                IsDisplayStatusLoader = true;
                IsDisplayStatusMessage = true;
                ShowFetchingMessage = true;
                NotifyStaticPropertyChanged("ShowFetchingMessage");
            }
            else
            {
                // May return null when the label matches no known country. The ?. and ?? below
                // fall back to the raw label in that case.
                var connectingCountry = DashboardLocationHelper.ResolveCountry(currentStatus.Country);

                bool isConnected = currentStatus.CurrentStatus == Entity.Enums.CurrentStatus.Connected;
                bool isCityLocationFlow = AtomModel.connectingFrom == ConnectingFrom.CityLocation;

                // Country: engine label first, then connect context.
                if (!string.IsNullOrEmpty(currentStatus.Country))
                {
                    Country = connectingCountry?.Name ?? currentStatus.Country;
                }
                else if (isConnected)
                {
                    // If no country is reported after connecting from the country or WireGuard
                    // flow, the location chosen before connecting stands in.
                    if (AtomModel.connectingFrom == ConnectingFrom.CountryLocation
                        || AtomModel.connectingFrom == ConnectingFrom.WireGuardLocation)
                    {
                        Country = AtomModel.BeforeConnectionLocation;
                    }
                }

                if (!string.IsNullOrEmpty(currentStatus.City))
                {
                    City = currentStatus.City;
                }
                else if (isConnected && isCityLocationFlow)
                {
                    // In the city flow, the location chosen before connecting becomes the city
                    // when none is reported.
                    City = AtomModel.BeforeConnectionLocation;
                }
                else
                {
                    City = string.Empty;
                    // The city flow keeps its existing DisplayCity and city marker even when no
                    // city is known yet.
                    if (!isCityLocationFlow)
                    {
                        DisplayCity = string.Empty;
                        IsNotCity = true;
                    }
                }

              

                // Dedicated-IP sessions show the profile's dedicated IP and the dedicated flag.
                // Later steps can still replace that flag.
                if (AtomModel.ConnectedTo == ConnectedTo.DedicatedIPLocation)
                {
                    Ip = AtomModel.Profile?.body?.DedicatedIpDetail?.ip;
                    Flag = Common.DedicatedFlag;
                }
            
			   // A reported flag replaces the dedicated flag, but the country and city steps below
			   // may set Flag again.
			   if (!string.IsNullOrEmpty(currentStatus.Flag))
                {
                    Flag = currentStatus.Flag;
                    FlagBorder = 1;
                }

				IsDisplayStatusLoader = false;
				IsDisplayStatusMessage = false;
                IsFastestServerAvailable = currentStatus.IsFastestServerAvailable;
				// The cancel option follows AtomModel.ShowCancelButton at the time of this status.
				IsCancelAllowed = AtomModel.ShowCancelButton;

                // Retries the lookup with the final Country, which may have come from
                // BeforeConnectionLocation rather than the reported label.
                if (connectingCountry == null && !string.IsNullOrEmpty(Country))
                {
                    connectingCountry = DashboardLocationHelper.ResolveCountry(Country);
                }

                if (!string.IsNullOrEmpty(City))
                {
                    // Looks for the city inside the resolved country when one is known, and by
                    // name alone otherwise.
                    var matchedCity = FindCityInCountry(City, connectingCountry);
                    if (matchedCity != null)
                    {
                        // The country found by the city's own slug takes priority, so a city's
                        // country corrects a mismatched country label.
                        var cityCountry = DashboardLocationHelper.GetCountryBySlug(matchedCity.CountrySlug)
                                          ?? connectingCountry;
                        if (cityCountry != null)
                        {
                            connectingCountry = cityCountry;
                            Flag = cityCountry.Flag;
                            FlagBorder = 1;
                            Country = cityCountry.Name;
                            IsNotCity = false;
                            if (isConnected && AtomModel.connectingFrom == ConnectingFrom.WireGuardLocation)
                            {
                                // A WireGuard connection shows the dedicated IP in place of the
                                // city text.
                                DisplayCity =AtomModel.Profile?.body?.DedicatedIpDetail?.ip;
                                Flag = Common.DedicatedFlag;
                            }
                            else
                            {
                                // Joins the city name and the country slug. If the slug were "FR",
                                // City "Lyon" would give "Lyon, FR".
                                DisplayCity = City + ", " + cityCountry.CountrySlug;
                            }
                            // When disconnected but a recent connection has a name, the flag comes
                            // from that recent connection. The dedicated flag is used when the
                            // recent flag is empty or the last connection was a dedicated IP.
                            if (IsDisconnected && !string.IsNullOrEmpty(RecentlyConnectedName))
                            {
                                if (string.IsNullOrEmpty(RecentlyConnected?.Flag) || AtomModel.LastConnectedTo == ConnectedTo.DedicatedIPLocation)
                                {
                                    Flag = Common.DedicatedFlag;
                                    FlagBorder = 1;
                                }
                                else if (!string.IsNullOrEmpty(RecentlyConnected?.Name))
                                {
                                    // Writes the computed recent name back onto the
                                    // RecentlyConnected object before its flag is used.
                                    RecentlyConnected.Name = RecentlyConnectedName;
                                    Flag = RecentlyConnected.Flag;
                                    FlagBorder = 1;
                                }
                                else
                                {
                                    Flag = cityCountry.Flag;
                                    FlagBorder = 1;
                                }
                            }
                        }
                    }
                    else if (connectingCountry != null)
                    {
                        // The city was not found in the city list, but the country resolved, so
                        // the country's flag and name are shown with the raw city text.
                        Flag = connectingCountry.Flag;
                        FlagBorder = 1;
                        Country = connectingCountry.Name;
                        if (!string.IsNullOrEmpty(City))
                        {
                            IsNotCity = false;
                            DisplayCity = City + ", " + connectingCountry.CountrySlug;
                        }
                        else
                        {
                            DisplayCity = connectingCountry.Name;
                            IsNotCity = true;
                        }
                    }
                    else if (RecentlyConnected?.Country != null)
                    {
                        // Neither the city nor the country resolved, so only the recent
                        // connection's city name, or the country's fastest city, and the HasCities
                        // flag are filled.
                        var countryModel = AtomModel.Countries?.FirstOrDefault(x => x.Name == RecentlyConnected.Country?.Name);
                        CityCountryName = RecentlyConnected.City != null ? RecentlyConnected.City.Name : countryModel?.FastestCityName;
                        HasCities = countryModel?.HasCities == true;
                    }
                }
                else if (connectingCountry != null) // country-only
                {
                    // With no city, the display text is the country name.
                    Flag = connectingCountry.Flag;
                    FlagBorder = 1;
                    Country = connectingCountry.Name;
                    DisplayCity = connectingCountry.Name;
                    IsNotCity = true;
                }

                // Runs after all the branches above. When no flag was reported, the resolved
                // country's flag replaces any flag those branches chose. Otherwise it falls back
                // to a case-insensitive match of Country in the country list.
                if (string.IsNullOrEmpty(currentStatus.Flag))
                {
                    if (connectingCountry != null)
                    {
                        Flag = connectingCountry.Flag;
                        FlagBorder = 1;
                    }
                    else if (!string.IsNullOrEmpty(Country)
                             && AtomModel.Countries?.Any(x => string.Equals(x.Name, Country, StringComparison.OrdinalIgnoreCase)) == true)
                    {
                        Flag = AtomModel.Countries.FirstOrDefault(x => string.Equals(x.Name, Country, StringComparison.OrdinalIgnoreCase)).Flag;
                        FlagBorder = 1;
                    }
                }

                if (isConnected)
                {
                    // Dashboard sync happens only for a connected status, after every location
                    // field has been settled.
                    SyncDashboardFromConnectionStatus(connectingCountry);
                }
            }
        }

        /// <summary>
        /// Pushes the settled connection location to the dashboard. The country is resolved again
        /// if needed, and a null result falls back to syncing the raw display strings.
        /// </summary>
        private void SyncDashboardFromConnectionStatus(CountryModel resolvedCountry)
        {
            if (resolvedCountry == null && !string.IsNullOrEmpty(Country))
            {
                resolvedCountry = DashboardLocationHelper.ResolveCountry(Country);
            }

            if (resolvedCountry == null)
            {
                DashboardLocationHelper.SyncFromConnection(DisplayCity, City, Country, Flag);
                return;
            }

            // The dashboard prefers the country found by slug and falls back to the resolved model
            // when that lookup returns null.
            var countryForDashboard = DashboardLocationHelper.GetCountryBySlug(resolvedCountry.CountrySlug) ?? resolvedCountry;


            // Only trust the connected city when the session was started from the city flow
            if (AtomModel.connectingFrom == ConnectingFrom.CityLocation)
            {
                // If the city is blank, the last connected city is tried first and then the
                // dashboard's selected city.
                var cityCandidate = City;
                if (string.IsNullOrWhiteSpace(cityCandidate))
                {
                    cityCandidate = AtomModel.LastConnectedCityName ?? AtomModel.DashboardSelectedCityName;
                }

                if (!string.IsNullOrWhiteSpace(cityCandidate))
                {
                    var matchedCity = FindCityInCountry(cityCandidate, countryForDashboard);
                    if (matchedCity != null)
                    {
                        // A known city drives the dashboard through its city model. Neither
                        // popular-highlight nor locations-list updates are requested.
                        DashboardLocationHelper.SetFromCity(matchedCity, updatePopularHighlight: false, syncLocationsUi: false);
                    }
                    else
                    {
                        // Country connect still reports engine label as "city" (e.g. Egypt) - drive off country only
                        DashboardLocationHelper.SetFromCountry(countryForDashboard, cityCandidate, updatePopularHighlight: false, syncLocationsUi: false);
                    }
                    // The city flow ends here, so the country-only handling below never runs for
                    // it.
                    return;
                }
            }

            // Country-only connect: keep the literal engine label (cityless countries show their country name), no fastest-server swap
            if (!string.IsNullOrWhiteSpace(City))
            {
                // Passes the city label through unchanged, even when it is not a known city.
                DashboardLocationHelper.SetFromCountry(countryForDashboard, City, updatePopularHighlight: false, syncLocationsUi: false);
            }
            else
            {
                // Clears the fastest city on this country model before syncing with no city.
                countryForDashboard.FastestCityName = null;
                DashboardLocationHelper.SetFromCountry(countryForDashboard, null, updatePopularHighlight: false, syncLocationsUi: false);
            }
        }

        /// <summary>
        /// Returns null for a blank name or a missing city list. With a country slug, the search is
        /// limited to that country; otherwise it takes the first city with the name in any country.
        /// Both comparisons ignore case.
        /// </summary>
        private static CityModel FindCityInCountry(string cityName, CountryModel country)
        {
            if (string.IsNullOrWhiteSpace(cityName) || AtomModel.Cities == null)
            {
                return null;
            }

            if (country != null && !string.IsNullOrWhiteSpace(country.CountrySlug))
            {
                return AtomModel.Cities.FirstOrDefault(c =>
                    string.Equals(c.CountrySlug, country.CountrySlug, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Name, cityName, StringComparison.OrdinalIgnoreCase));
            }

            return AtomModel.Cities.FirstOrDefault(c =>
                string.Equals(c.Name, cityName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool _isDisplayStatusMessage = false;

		public static bool IsDisplayStatusMessage
		{
			get
			{
				// Forced to false while CurrentStatus is the connecting text, whatever value is
				// stored. IsDisplayStatusLoader behaves the same way.
				if (CurrentStatus == Resources.ConnectionStatusConnecting)
					return false;
				else
					return _isDisplayStatusMessage;
			}

			set
			{
				_isDisplayStatusMessage = value;
				NotifyStaticPropertyChanged("IsDisplayStatusMessage");
				// IsDisplayLocation is the inverse of this property, so it is notified alongside
				// it.
				NotifyStaticPropertyChanged("IsDisplayLocation");
				NotifyStaticPropertyChanged("IsDisplayRecommendedLabel");
			}
		}

		public static bool IsDisplayRecommendedLabel
		{
			get
			{
				return false;
			}
		}

		public static bool IsDisplayLocation
		{
			get
			{
				 return !IsDisplayStatusMessage;
			}
		}

		private string _AutomationId;

		public string AutomationId
		{
			get { return _AutomationId; }
			set { _AutomationId = value; }
		}

		/// <summary>
		/// Builds an automation id from the country and the favourite flag. For example, Country
		/// "Spain" with IsFavorite true gives "Spain_FavDashboard_True".
		/// </summary>
		public string FavDashboardAutomationId
		{
			get
			{
				return $"{Country}_FavDashboard_{IsFavorite}";
			}
		}

		private static bool _isFastestServerAvailable = false;
		public static bool IsFastestServerAvailable
		{
			get
			{
				return _isFastestServerAvailable;
			}

			set
			{
				// HideFavoriteButton is notified together with this flag.
				_isFastestServerAvailable = value;
				NotifyStaticPropertyChanged("IsFastestServerAvailable");
				NotifyStaticPropertyChanged("HideFavoriteButton");
			}
		}

		private static string _statusMessage;

		public static string StatusMessage
		{
			get { return _statusMessage; }
			set
			{
				_statusMessage = value;
				NotifyStaticPropertyChanged("StatusMessage");
			}
		}

		private static bool _isDisplayStatusLoader = false;

		public static bool IsDisplayStatusLoader
		{
			get
			{
				if (CurrentStatus == Resources.ConnectionStatusConnecting)
					return false;
				else
					return _isDisplayStatusLoader;
			}

			set
			{
				_isDisplayStatusLoader = value;
				NotifyStaticPropertyChanged("IsDisplayStatusLoader");
			}
		}

	

		public static bool HideFavoriteButton
		{
			get
			{
				return true;
			}
		}

		public DrawingImage displayImage;
		private string _DisplayItemName;
		private string _unreadNotificationCount;
		public DrawingImage DisplayImage
		{
			get { return displayImage; }
			set
			{
				displayImage = value;
				NotifyOfPropertyChange("DisplayImage");
			}
		}

		/// <summary>
		/// Reads an application resource keyed by DisplayName plus "_selected". The cast throws if
		/// the resource is not a DrawingImage. DisplayNameSelected below reads the same key.
		/// </summary>
		public DrawingImage DisplayNameHover => (DrawingImage)System.Windows.Application.Current.Resources[DisplayName + "_selected"];
		public DrawingImage DisplayNameSelected => (DrawingImage)System.Windows.Application.Current.Resources[DisplayName + "_selected"];

		public string DisplayItemName
		{
			get { return _DisplayItemName; }
			set { _DisplayItemName = value; }
		}
		public string UnreadNotificationCount
		{
			get { return _unreadNotificationCount; }
			set
			{
				_unreadNotificationCount = value;
				NotifyOfPropertyChange("UnreadNotificationCount");
			}
		}


		private IMessageBoxViewer _MessageBoxViewer;
		public IMessageBoxViewer MessageBoxViewer
		{
			// Resolved from the IoC container on first access and cached for later reads.
			get
			{
				if (_MessageBoxViewer == null)
				{
					_MessageBoxViewer = Caliburn.Micro.IoC.Get<IMessageBoxViewer>();
				}
				return _MessageBoxViewer;
			}
		}

		public static IQuickConnectView _view { get; set; }
		internal Caliburn.Micro.BindableCollection<string> _sortingOptionsDropDown;
		public Caliburn.Micro.BindableCollection<string> SortingOptionsDropDown
		{
			get { return _sortingOptionsDropDown; }
			set
			{
				_sortingOptionsDropDown = value;
				NotifyOfPropertyChange(() => SortingOptionsDropDown);
			}
		}

		private static bool _showSpeedTestProgressRingBeforeConnection = false;
		public static bool ShowSpeedTestProgressRingBeforeConnection
		{
			get { return _showSpeedTestProgressRingBeforeConnection; }
			set
			{
				_showSpeedTestProgressRingBeforeConnection = value;
				NotifyStaticPropertyChanged("ShowSpeedTestProgressRingBeforeConnection");
			}
		}

		private static bool _showSpeedTestProgressRingDuringConnection = false;
		public static bool ShowSpeedTestProgressRingDuringConnection
		{
			get { return _showSpeedTestProgressRingDuringConnection; }
			set
			{
				_showSpeedTestProgressRingDuringConnection = value;
				NotifyStaticPropertyChanged("ShowSpeedTestProgressRingDuringConnection");
			}
		}

		#region Messages

		public MessageBoxResponse ShowAccountExpiredMessage(string message)
		{
			// Shows the default expired-account text when the message is null or empty. An OK
			// result opens the account portal in the browser. The method returns Primary whichever
			// button is pressed.
			if (MessageBox.Show(string.IsNullOrEmpty(message) ? Resources.AccountExpiredMessage : message,
				Resources.AccountExpired, MessageBoxButton.YesNo, Resources.TalveTroAlert, false,
				Resources.RenewNow, Resources.Cancel) == MessageBoxResult.OK)
			{
				BrowserHelper.OpenBrowser("", "https://portal.example/");
			}

			return MessageBoxResponse.Primary;
		}

		public async void ShowAccountWithNoSubscriptionMessage(PurchasePopupVia via)
		{

			// The dialog is marshalled onto the UI dispatcher, so this method can be called from
			// any thread. Being async void, it gives the caller nothing to await.
			await Application.Current.Dispatcher.InvokeAsync(() =>
			{

				if (MessageBox.Show(Resources.AccountWithNoSubscriptionMessage,
				   Resources.UnpaidAccountHeading, MessageBoxButton.YesNo, Resources.TalveTroAlert, false,
				   Resources.BuyNowButtonText, Resources.Cancel) == MessageBoxResult.OK)
				{
					BrowserHelper.OpenBrowser("", "https://portal.example/#account");
				}
			});
		}
		#endregion

		internal void SetDefaultValueOfDownloadAndUploadSpeed()
		{
			// Placeholder text shown until real speed values are measured.
			DownloadSpeedInMBs = "--.-- Mb/s";
			UploadSpeedInMBs = "--.-- Mb/s";
		}
	}
}
