namespace TalveTro.App.Interface
{
    /// <summary>The quick-connect screen as ConnectionStatus holds it.</summary>
    public interface IQuickConnectView
    {
    }
}
