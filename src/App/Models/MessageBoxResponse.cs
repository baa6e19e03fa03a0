namespace TalveTro.App.Models
{
    /// <summary>
    /// The button a three-button message box was closed with.
    /// </summary>
    public enum MessageBoxResponse
    {
        Primary,
        Secondary,
        Tertiary
    }
}
