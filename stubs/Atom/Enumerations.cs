// Stands in for the vendor's VPN SDK: its enumerations (the pause lengths the app names directly,
// and the states and targets of the simulated tunnel).
namespace Atom.SDK.Core.Enumerations
{
    /// <summary>
    /// How long a pause lasts; each value is its length in minutes.
    /// </summary>
    public enum PauseVPNTimer
    {
        FIVE = 5,
        FIFTEEN = 15,
        THIRTY = 30
    }

    public enum VpnState
    {
        Disconnected,
        Connecting,
        Connected,
        Paused,
        Disconnecting
    }

    public enum ConnectTarget
    {
        Country,
        City,
        DedicatedIp,
        Fastest
    }
}
