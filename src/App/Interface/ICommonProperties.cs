/*
 * Contract for the shared flag IsHidePopupsForDeepLinkActions, which any holder can read and
 * write.
 */
using TalveTro.Core.Interfaces;
using TalveTro.Entity.Models;

namespace TalveTro.App.Interface
{
    public interface ICommonProperties
    {
        bool IsHidePopupsForDeepLinkActions { get; set; }
    }
}
