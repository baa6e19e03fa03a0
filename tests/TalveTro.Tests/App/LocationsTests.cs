/*
 * Tests the app's location helpers: merging catalogue countries, cities, recents and favourites
 * into view data, and copying same-named properties between models. It also covers the protocol
 * name handed to the SDK and matching a favourite against its saved filters. The static
 * constructor swaps in a resource manager through reflection before any test runs, so resource
 * strings come from the embedded table. Several tests write static app state in AtomModel or
 * UserSettings. The protocol test restores what it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Resources;
using TalveTro.App.Extension;
using TalveTro.App.Helper;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using Xunit;
using AppCommon = TalveTro.App.Common;

namespace TalveTro.Tests.App;

public class LocationsTests
{
    // The app's ResourceManager reads the assembly's attributes, one of which is a WPF type not
    // loadable here; the strings are read straight from the embedded table instead.
    static LocationsTests()
    {
        // Setting the generated Resources class's private cached manager makes it return this
        // instance rather than build its own.
        var field = typeof(TalveTro.App.Properties.Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static)!;
        field.SetValue(null, new EmbeddedStrings());
    }

    private sealed class EmbeddedStrings : ResourceManager
    {
        /// <summary>
        /// Reads the compiled string table straight from the app assembly's manifest stream.
        /// </summary>
        private readonly ResourceSet _set = new ResourceSet(typeof(TalveTro.App.Properties.Resources).Assembly
            .GetManifestResourceStream("TalveTro.App.Properties.Resources.resources")!);

        /// <summary>
        /// The culture is ignored, so every lookup reads the one embedded table.
        /// </summary>
        public override string? GetString(string name, CultureInfo? culture) => _set.GetString(name);
    }

    [Fact]
    public void Merge_JoinsCitiesFavouritesAndRecentsOntoTheCountries()
    {
        // Clears the static country and city lists so data from another test cannot mix into this
        // merge.
        AtomModel.Countries = null;
        AtomModel.Cities = null;
        var us = new CountryModel { Name = "United States", CountrySlug = "us", ISOCode = "us", Rank = 1 };
        var gb = new CountryModel { Name = "United Kingdom", CountrySlug = "gb", Rank = 2 };
        var cities = new List<CityModel>
        {
            new CityModel { Name = "New York", CountrySlug = "us" },
            new CityModel { Name = "Los Angeles", CountrySlug = "us", IsP2P = true },
            new CityModel { Name = "London", CountrySlug = "gb" },
        };
        // The UK recent is older and was saved under the P2P filter. The Los Angeles recent is a
        // newer city entry.
        var recents = new List<LocationModel>
        {
            new LocationModel { Name = "United Kingdom", CountrySlug = "gb", DateCreated = new DateTime(2024, 1, 1), AddedWithP2pFilter = true },
            new LocationModel { Name = "Los Angeles", CountrySlug = "us", IsCity = true, DateCreated = new DateTime(2024, 1, 2) },
        };
        // Atlantis has no catalogue country, so it exercises the unmatched favourite case.
        var favourites = new List<LocationModel>
        {
            new LocationModel { Name = "United States" },
            new LocationModel { Name = "Atlantis" },
        };

        // The fourth argument is passed as null here.
        var result = LocationViewMergeHelper.Build(new List<CountryModel> { us, gb }, cities, recents, null, favourites);

        // The countries come out ordered by name, not by Rank: United Kingdom (rank 2) precedes
        // United States (rank 1).
        Assert.Equal(new[] { "United Kingdom", "United States" }, result.Countries.Select(c => c.Name));
        Assert.True(us.IsFavorite);
        Assert.False(gb.IsFavorite);
        Assert.True(us.HasCities);
        Assert.False(gb.HasCities);
        Assert.Equal("New York", us.FastestCityName);
        // City ISO codes are upper-cased per country. United States' "us" gives "US", and United
        // Kingdom, which has no ISOCode, still gets "GB".
        Assert.All(us.Cities, c => Assert.Equal("US", c.CountryIsoCode));
        Assert.Equal("GB", gb.Cities.Single().CountryIsoCode);
        // A favourite found in the catalogue is marked protocol-supported (United States). One not
        // found is not (Atlantis).
        Assert.Equal(new[] { true, false }, favourites.Select(f => f.ProtocolSupported));

        // Newest first; each recent takes the catalogue entry's data and keeps its own filters.
        Assert.Equal(new[] { "Los Angeles", "United Kingdom" }, result.LocationsRecent.Select(r => r.Name));
        // After sorting newest first, Los Angeles (2 January) is the first recent.
        var city = result.LocationsRecent[0];
        // The recent Los Angeles takes IsP2P from the catalogue city, while IsCity comes from the
        // recent itself.
        Assert.True(city.IsCity && city.IsP2P && city.ProtocolSupported);
        Assert.True(result.LocationsRecent[1].AddedWithP2pFilter);
        // The merge writes the recent's P2P filter flag back onto the catalogue country object
        // too.
        Assert.True(gb.AddedWithP2pFilter);
    }

    [Fact]
    public void Merge_WithoutCountries_GivesAnEmptyResult()
    {
        // With no countries, the given recent is dropped as well.
        var result = LocationViewMergeHelper.Build(new List<CountryModel>(), null, new List<LocationModel> { new LocationModel { Name = "x" } }, null, null);
        Assert.Empty(result.Countries);
        Assert.Empty(result.LocationsRecent);
    }

    [Fact]
    public void CopyProperties_CopiesSameNamedAssignableMembers()
    {
        var country = new CountryModel { Name = "France", CountrySlug = "fr", ISOCode = "FR", IsTorServer = true, Latency = 40, Cities = new List<CityModel>() };
        var location = new LocationModel { IsCity = true };

        // Copies onto the location every property whose name and type fit.
        country.CopyProperties(location);

        Assert.Equal(("France", "fr", "FR", 40), (location.Name, location.CountrySlug, location.ISOCode, location.Latency));
        Assert.True(location.IsTorServer);
        // IsCity, set on the target before the copy, is still true afterwards.
        Assert.True(location.IsCity);
        // Assert.Throws matches the exact type, so a null target must raise a plain Exception.
        Assert.Throws<Exception>(() => country.CopyProperties(null));
    }

    // Locations load for the protocol now selected, not for a different one saved in settings.
    [Fact]
    public void ProtocolForSdk_FollowsTheInMemorySelection()
    {
        // Saves both statics so the finally block can put them back for other tests.
        var saved = (AppCommon.UserSettings, AtomModel.protoselection);
        try
        {
            AppCommon.UserSettings = new SettingsModel { IsAutomaticProtocol = false, SelectedProtocol = new ProtocolModel { Name = "OpenVPN UDP", ProtocolSlug = "udp" } };
            AtomModel.protoselection = "IKEv2";
            // The resolver is private and static, so it is reached through reflection.
            var resolve = typeof(LocationDataLoader).GetMethod("ResolveProtocolNameForSdk", BindingFlags.NonPublic | BindingFlags.Static)!;

            // The in-memory IKEv2 wins over the saved manual OpenVPN UDP choice.
            Assert.Equal("IKEv2", resolve.Invoke(null, null));
        }
        finally
        {
            (AppCommon.UserSettings, AtomModel.protoselection) = saved;
        }
    }

    // A favourite counts under the filters it was saved with, whatever their order.
    [Theory]
    [InlineData(true, true, new[] { LocationFilter.P2P, LocationFilter.QR }, true)]
    [InlineData(true, false, new[] { LocationFilter.QR, LocationFilter.Tor }, false)]
    public void IsAddedWithFilters_MatchesTheSavedFilterSet(bool qr, bool p2p, LocationFilter[] active, bool expected)
    {
        // A false P2P flag is stored as null, not false. In the first case the saved QR and P2P
        // set matches the active P2P and QR in either order. In the second case, saved QR alone
        // does not match active QR and Tor.
        var favourite = new LocationModel { AddedWithQRFilter = qr, AddedWithP2pFilter = p2p ? true : null };

        Assert.Equal(expected, favourite.IsAddedWithFilters(active.ToList()));
    }
}
