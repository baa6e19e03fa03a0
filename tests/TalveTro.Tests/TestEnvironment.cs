using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace TalveTro.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The user's local data folder (user.config, the app's data folder, the stand-ins' files) is
    /// a temp folder of this run, so the tests leave nothing in the home folder; the tests put their
    /// own files under it too.
    /// </summary>
    [ModuleInitializer]
    internal static void UseATempDataFolder()
    {
        var folder = Directory.CreateTempSubdirectory("talvetro-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }
}
