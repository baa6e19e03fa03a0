using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using Xunit;

namespace TalveTro.Tests.Entity;

public class EntityModelTests
{
    [Theory]
    [InlineData(true, "Paris", "fr", "Paris, fr")]
    [InlineData(true, "Paris", null, "Paris")]
    [InlineData(false, "France", "fr", "France")]
    public void DisplayNameWithSlug_NamesCityWithItsCountry(bool isCity, string name, string slug, string expected)
    {
        var location = new LocationModel { IsCity = isCity, Name = name, CountrySlug = slug };
        Assert.Equal(expected, location.DisplayNameWithSlug);
    }

    // A session is shown by the status panel only for these (ConnectionStatus.ShowConnection);
    // names set while a session is shown must land in that set, and never on None (unset).
    [Theory]
    [InlineData(ConnectedTo.Server)]
    [InlineData(ConnectedTo.Core)]
    [InlineData(ConnectedTo.Closest)]
    [InlineData(ConnectedTo.Location)]
    [InlineData(ConnectedTo.City)]
    public void ConnectedTo_NamesSetDuringASession_AreShownSessions(ConnectedTo value)
    {
        Assert.Contains(value, new[] { ConnectedTo.CountryLocation, ConnectedTo.CityLocation });
        Assert.NotEqual(ConnectedTo.None, value);
    }

    [Fact]
    public void Defaults_AreTheUnsetMembers()
    {
        Assert.Equal(LocationFilter.All, default(LocationFilter));
        Assert.Equal(LocationFilter.None, default(LocationFilter));
        Assert.Equal(RatedType.NotRated, default(RatedType));
        Assert.Equal(UpdateType.None, default(UpdateType));
    }
}
