/*
 * Loads the local settings, then prints "loaded" or the thrown exception's type name.
 */
using System;
using TalveTro.Common.Configuration;

try
{
    LocalAppSettings.EnsureLoaded();
    Console.WriteLine("loaded");
}
catch (Exception ex)
{
    Console.WriteLine(ex.GetType().Name);
}
