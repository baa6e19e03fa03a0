namespace TalveTro.Core.Models
{
    /// <summary>The signed-in user as Common holds it.</summary>
    public class UserInfo
    {
    }
}
