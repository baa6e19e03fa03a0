using System.Linq;
using TalveTro.App.Extension;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using Xunit;

namespace TalveTro.Tests.App;

public class AutoConnectTests
{
    // The settings list stores each option's description as its name, the launch path switches on
    // those names, and the default option is the recommended one under the same name.
    [Fact]
    public void OptionNames_AreTheOnesTheLaunchPathSwitchesOn()
    {
        var names = new[] { AutoConnectOption.RecommendedLocation, AutoConnectOption.RecentlyConnected, AutoConnectOption.SpecificLocation }
            .Select(o => o.GetEnumDescription());

        Assert.Equal(new[] { "Recommended Location", "Recently Connected Location", "Specific Location" }, names);
        Assert.Equal(AutoConnectOption.RecommendedLocation.GetEnumDescription(), new SettingsModel().SelectedAutoConnectOption.Name);
    }
}
