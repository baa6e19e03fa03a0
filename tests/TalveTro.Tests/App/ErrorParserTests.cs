using Atom.SDK.Core;
using Xunit;
using AppCommon = TalveTro.App.Common;

namespace TalveTro.Tests.App;

public class ErrorParserTests
{
    // A code the SDK stand-in raises finds its own ErrorMessages file and an action the
    // dashboard's banner handles; an unknown code falls back to -1.json.
    [Theory]
    [InlineData(VpnErrorCodes.LocationNotFound, VpnErrorCodes.LocationNotFound, "show-locations-screen", "Change location")]
    [InlineData(4242, -1, "none", "Contact support")]
    public void GetGeneralError_ReadsTheCodesFile_ElseMinusOne(int code, int expectedCode, string action, string cta)
    {
        var error = AppCommon.GetGeneralError(code);

        Assert.Equal(expectedCode, error.Code);
        Assert.Equal(action, error.Action);
        Assert.Equal(cta, error.Cta);
    }
}
