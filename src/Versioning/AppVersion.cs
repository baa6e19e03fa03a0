/*
 * Exposes the solution version as a constant, which referencing assemblies embed at compile time.
 */
namespace TalveTro.Versioning
{
    public static class AppVersion
    {
        public const string Version = SolutionVersion.Version;
    }
}
