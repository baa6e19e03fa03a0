/*
 * Exposes ConnectionStatus under a view-model name and adds no members of its own.
 */
using Caliburn.Micro;
using TalveTro.App.Models;
using TalveTro.Entity;
using System.ComponentModel.Composition;
using System.Windows;

namespace TalveTro.App.ViewModels
{
    public class CountryStatusViewModel :   ConnectionStatus
    {
        public CountryStatusViewModel()
        {
        }
    }
}
