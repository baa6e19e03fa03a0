/*
 * Holds a single settable flag, IsHidePopupsForDeepLinkActions, as a plain auto-property that
 * implements ICommonProperties; nothing in this class reads or acts on it.
 */
using System.Collections.Concurrent;
using TalveTro.App.Interface;
using TalveTro.Core.Interfaces;
using TalveTro.Entity.Models;
using System.Windows;
using TalveTro.App.UserControls;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using TalveTro.Service.Contracts;

namespace TalveTro.App
{
    public class CommonProperties : ICommonProperties
    {
        public bool IsHidePopupsForDeepLinkActions { get; set; }
    }
}
