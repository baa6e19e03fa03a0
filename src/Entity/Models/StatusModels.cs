using System;
using TalveTro.Entity.Enums;

namespace TalveTro.Entity.Models
{
    /// <summary>A change of the tunnel's state as the VPN service reports it to the screens.</summary>
    public class StatusModel
    {
        public CurrentStatus CurrentStatus { get; set; }
        public string StatusString { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string Flag { get; set; }
        public string Ip { get; set; }
        public string ServeIP { get; set; }
        public bool IsIpUpdate { get; set; }
        public bool IsPaused { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsIksEnable { get; set; }
        public bool IsUTBOccured { get; set; }
        public bool ErrorOccured { get; set; }
        public string ErrorCode { get; set; }
        public bool IsFromReconnectOnLaunch { get; set; }
        public bool IsFastestServerAvailable { get; set; }
        public bool? IsFetchingFastestServer { get; set; }
        public double BytesRecieved { get; set; }
        public double BytesSent { get; set; }
        public string MeasureUnitRcv { get; set; }
        public string MeasureUnitSent { get; set; }
    }

    /// <summary>Where a finished connection went, reported after it is up (and rated).</summary>
    public class AfterConnectionModel
    {
        public ConnectingFrom ConnectionType { get; set; }
        public string CountryName { get; set; }
        public string CityName { get; set; }
        public CityModel City { get; set; }
        public string NasIdentifier { get; set; }
        public bool GotThumbsUp { get; set; }
        public bool GotThumbsDown { get; set; }
    }

    public class InitializingStatusModel
    {
        public bool IsInitializingSuccess { get; set; }
    }

    /// <summary>The connection a background run left up, as saved to its file.</summary>
    public class BackgroundVpnModel
    {
        public string ConnectedProtocol { get; set; }
        public string Obfuscation { get; set; }
        public DateTime ConnectedTime { get; set; }
    }

    /// <summary>Declared by the app for Common.AppSurvey, which no code sets yet.</summary>
    public class AppSurvey
    {
    }
}
