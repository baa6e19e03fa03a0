namespace TalveTro.Service.Contracts
{
    /// <summary>
    /// Content files from the web API (remote config, HTML pages, device lists) kept on disk so
    /// that they can be shown while the server can't be reached.
    /// </summary>
    public interface ICachingService
    {
        /// <summary>Fetches the known files and refreshes their cached copies.</summary>
        void Initialize();

        /// <summary>A file's content, from the cache, else from the server; empty when neither has it.</summary>
        string GetContent(string fileName);
    }
}
