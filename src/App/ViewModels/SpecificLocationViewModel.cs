using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using TalveTro.App.Extension;
using TalveTro.App.Models;
using TalveTro.Common.Logging;
using TalveTro.Entity.Models;

namespace TalveTro.App.ViewModels
{
    /// <summary>
    /// The dialog where the user picks the location that auto-connect on launch dials
    /// (Settings → auto-connect → specific location). It lists the loaded countries and their
    /// cities; choosing one stores it in the user settings and tells the settings screen through
    /// OnSelectSpecificLocation.
    /// </summary>
    public class SpecificLocationViewModel : Screen
    {
        private readonly IEventAggregator _events;
        private BindableCollection<LocationModel> _locations = new BindableCollection<LocationModel>();

        public SpecificLocationViewModel(IEventAggregator events)
        {
            _events = events;
        }

        public BindableCollection<LocationModel> Locations
        {
            get { return _locations; }
            set { _locations = value; NotifyOfPropertyChange(() => Locations); }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            Locations = new BindableCollection<LocationModel>(BuildLocations());
        }

        /// <summary>
        /// Each country, followed by its cities, in the order the inventory gives them.
        /// </summary>
        private static List<LocationModel> BuildLocations()
        {
            var list = new List<LocationModel>();
            foreach (var country in AtomModel.Countries ?? new List<CountryModel>())
            {
                var countryLocation = new LocationModel();
                country.CopyProperties(countryLocation);
                countryLocation.IsCity = false;
                countryLocation.Country = country;
                countryLocation.ProtocolSupported = true;
                list.Add(countryLocation);

                var cities = country.Cities ?? AtomModel.Cities?.Where(c => string.Equals(c.CountrySlug, country.CountrySlug, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var city in cities ?? new List<CityModel>())
                {
                    var cityLocation = new LocationModel();
                    city.CopyProperties(cityLocation);
                    cityLocation.IsCity = true;
                    cityLocation.City = city;
                    cityLocation.Country = country;
                    cityLocation.ISOCode = !string.IsNullOrWhiteSpace(city.CountryIsoCode) ? city.CountryIsoCode : country.ISOCode;
                    cityLocation.ProtocolSupported = true;
                    list.Add(cityLocation);
                }
            }
            return list;
        }

        /// <summary>
        /// Stores the chosen location for auto-connect, shows it on the settings screen and closes.
        /// The label follows the settings screen: a city by its name, a country by its display name.
        /// </summary>
        public async void SelectLocation(LocationModel location)
        {
            if (location == null)
            {
                return;
            }

            try
            {
                Common.UserSettings.AutoConnectSelectedLocation = location;
                await Common.SaveSettings();
                await _events.PublishOnUIThreadAsync(new OnSelectSpecificLocation
                {
                    SelectedLocation = location.IsCity && location.City != null ? location.City.Name : location.DisplayNameWithSlug,
                    SelectedLocationFlag = location.IsCity && location.City != null ? location.City.Flag : location.Flag,
                });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Saving the auto-connect location failed");
            }
            TryClose(true);
        }

        public void Cancel()
        {
            TryClose(false);
        }
    }
}
