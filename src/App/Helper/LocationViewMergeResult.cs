using System.Collections.Generic;
using TalveTro.Entity.Models;

namespace TalveTro.App.Helper
{
    /// <summary>
    /// Computed view model state after merging location caches and connection settings.
    /// </summary>
    public sealed class LocationViewMergeResult
    {
        /// <summary>
        /// Every list starts empty, never null, so consumers need no null checks.
        /// </summary>
        public List<CountryModel> Countries { get; set; } = new List<CountryModel>();
        public List<CityModel> Cities { get; set; } = new List<CityModel>();
        public List<LocationModel> LocationsRecent { get; set; } = new List<LocationModel>();
    }
}
