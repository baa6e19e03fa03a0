using Atom.SDK.Core;
using Xunit;
using AppCommon = TalveTro.App.Common;
using ErrorAction = TalveTro.Entity.Enums.Action;

namespace TalveTro.Tests.App;

public class ErrorParserTests
{
    // A code the SDK stand-in raises finds its own ErrorMessages file and an action the
    // dashboard's banner matches through GetStringForActionEnum; an unknown code falls back to -1.json.
    [Theory]
    [InlineData(VpnErrorCodes.NoServerAvailable, VpnErrorCodes.NoServerAvailable, ErrorAction.network_analysis, "Troubleshoot")]
    [InlineData(4242, -1, ErrorAction.share_url, "Contact support")]
    public void GetGeneralError_ReadsTheCodesFile_ElseMinusOne(int code, int expectedCode, ErrorAction action, string cta)
    {
        var error = AppCommon.GetGeneralError(code);

        Assert.Equal(expectedCode, error.Code);
        Assert.Equal(AppCommon.GetStringForActionEnum(action), error.Action);
        Assert.Equal(cta, error.Cta);
    }
}
