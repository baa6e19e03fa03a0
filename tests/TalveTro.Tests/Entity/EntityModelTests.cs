using TalveTro.Entity.Models;
using Xunit;

namespace TalveTro.Tests.Entity;

public class EntityModelTests
{
    [Theory]
    [InlineData(true, "Paris", "fr", "Paris, fr")]
    [InlineData(true, "Paris", null, "Paris")]
    [InlineData(false, "France", "fr", "France")]
    public void DisplayNameWithSlug_NamesCityWithItsCountry(bool isCity, string name, string? slug, string expected)
    {
        var location = new LocationModel { IsCity = isCity, Name = name, CountrySlug = slug };
        Assert.Equal(expected, location.DisplayNameWithSlug);
    }
}
