using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Atom.SDK.Core.Enumerations;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Entity.Models.DTO;

namespace TalveTro.Service.Contracts
{
    /// <summary>
    /// The VPN tunnel and its inventory (countries, cities, protocols) as the app uses them. The
    /// protocol argument is a protocol name or slug, or "Automatic".
    /// </summary>
    public interface IAtomService
    {
        /// <summary>Raised on every change of the tunnel's state.</summary>
        event Action<StatusModel> StatusChanged;

        /// <summary>Raised when a session ends, with what it was connected to.</summary>
        event Action<AfterConnectionModel> DisconnectedOccured;

        /// <summary>Raised with the byte counters while connected.</summary>
        event Action<StatusModel> PacketTransmitOccured;

        /// <summary>Raised when the SDK finishes initializing, successfully or not.</summary>
        event Action<InitializingStatusModel> InitializingStatusChanged;

        /// <summary>Initializes the SDK with the product key; true when it is ready.</summary>
        Task<bool> Initialize(string key, string appTitle);

        /// <summary>Hooks the SDK's events to the events above.</summary>
        void RegisterEvents();

        /// <summary>Hands the VPN username and password held in AtomModel to the SDK.</summary>
        void SetCredentials();

        Task ConnectCountry(string countrySlug, string protocol, bool isConnectToFallback, ConnectingFrom connectingFrom, bool isLocalLanEnabled,
            string nasIdentifier = "", bool gotThumbsUp = false, bool gotThumbsDown = false, bool isFromUserPreference = false,
            bool? isObfFilter = null, bool? isTorFilter = null, bool? isQRFilter = null, bool? isP2PFilter = null, bool? isVirtualFilter = null);

        Task ConnectCity(string city, string protocol, bool isConnectToFallback, bool isLocalLanEnabled,
            string nasIdentifier = "", bool gotThumbsUp = false, bool gotThumbsDown = false, bool isFromUserPreference = false,
            bool? isObfFilter = null, bool? isTorFilter = null, bool? isQRFilter = null, bool? isP2PFilter = null, bool? isVirtualFilter = null);

        Task ConnectDedicatedIP(List<DedicatedIpHost> hosts, string protocol);

        /// <summary>Connects to the fastest server the SDK picks for the protocol.</summary>
        Task QuickConnect(string protocol, bool isConnectToFallback, bool isLocalLanEnabled);

        Task Disconnect(bool invokedFormUser = false, bool isAppExiting = false);

        /// <summary>Stops a connection attempt in progress.</summary>
        void Cancel();

        Task Pause(PauseVPNTimer pauseFor);

        void Resume();

        /// <summary>Turns the internet kill switch off (it blocks traffic while no tunnel is up).</summary>
        void DisableIKS();

        /// <summary>Dials the last location again after the kill switch blocked traffic.</summary>
        void RedialFromIKS();

        /// <summary>Dials again after the tunnel dropped unexpectedly (UTB).</summary>
        void ReconnectAfterUTB();

        Task AddSplitApplication(List<ApplicationListModel> applications);

        Task RemoveSplitApplication(List<ApplicationListModel> applications);

        /// <summary>Where the tunnel is connected, or null when it is not.</summary>
        LocationModel GetConnectedLocation();

        Task<List<ProtocolModel>> GetProtocols();

        Task<List<CountryModel>> GetCountries();

        Task<List<CountryModel>> GetCountriesWithPingByProtocol(string protocol);

        Task<List<CityModel>> GetCitiesByProtocol(string protocol);

        /// <summary>The countries from the SDK's cached inventory, without a network call.</summary>
        List<CountryModel> GetAtomCountriesByProtocolSync(string protocol);

        /// <summary>The cities from the SDK's cached inventory, without a network call.</summary>
        List<CityModel> GetCitiesByProtocolSync(string protocol);

        Task<LocationModel> GetFastestLocationByProtocol(string protocol);

        /// <summary>Fetches the SDK's own country list (warms its cache).</summary>
        Task<List<CountryModel>> GetAtomCountries();

        /// <summary>Fetches the SDK's own city list; an empty protocol means every protocol.</summary>
        Task<List<CityModel>> GetAtomCitiesByProtocol(string protocol);

        /// <summary>Fetches the SDK's own protocol list (warms its cache).</summary>
        Task<List<ProtocolModel>> GetAtomProtocols();
    }
}
