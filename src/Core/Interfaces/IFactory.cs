namespace TalveTro.Core.Interfaces
{
    /// <summary>
    /// Builds the authentication manager for a sign-in server and a way to show its pages.
    /// </summary>
    public interface IFactory
    {
        IAuthenticationManager GetAuthenticationManager(IOAuth2BaseURLProvider baseURLProvider, IBrowserLauncher browserLauncher);
    }
}
