/*
 * Merges the ping-sorted country list, the city list, recent locations and favourites into one
 * result for the location views. Build first turns each recent entry into a model, first countries
 * and then cities. It rebuilds an entry from the current country or city when one matches, else
 * uses a cached copy, else uses the recent entry itself. It then writes favourite, ISO code and
 * city data onto the caller's country and city objects. Last, it marks which favourites and
 * recents still match a current country or city by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalveTro.App.Extension;
using TalveTro.Entity.Models;

namespace TalveTro.App.Helper
{
    public static class LocationViewMergeHelper
    {
        /// <summary>
        /// Country and city models are mutated in place, and the result shares those same
        /// instances. Favourites and cache entries the caller passes in also have ProtocolSupported
        /// rewritten.
        /// </summary>
        public static LocationViewMergeResult Build(IList<CountryModel> pingCountries, IList<CityModel> cities, IList<LocationModel> locationsRecent, IList<LocationModel> locationsRecentCache, IList<LocationModel> favoriteLocations)
        {
            var result = new LocationViewMergeResult();
            // Without countries the result stays empty, even if cities, recents or favourites were
            // given.
            if (pingCountries == null || !pingCountries.Any())
            {
                return result;
            }

            // The list is new and ordered by Name, but it holds the caller's CountryModel objects,
            // so every later change is visible to the caller.
            var sortedCountries = pingCountries.OrderBy(x => x.Name).ToList();
            var citiesList = cities != null ? cities.ToList() : new List<CityModel>();
            var recentExtended = new List<LocationModel>();
            var favoritesSafe = favoriteLocations ?? new List<LocationModel>();

            if (locationsRecent != null)
            {
                // Only country entries are handled here. Cities are handled in the next loop, so
                // every recent country ends up ahead of every recent city in recentExtended.
                foreach (LocationModel recentCountry in locationsRecent)
                {
                    if (!recentCountry.IsCity)
                    {
                        LocationModel locationModel = new LocationModel();
                        CountryModel matchedCountry = sortedCountries.FirstOrDefault(x => x.CountrySlug == recentCountry.CountrySlug);
                        // Favourites match on exact Name. When no country matched, this looks for
                        // a favourite with a null Name, and the result goes unused.
                        var favorite = favoritesSafe.FirstOrDefault(x => x.Name == matchedCountry?.Name);

                        if (matchedCountry != null)
                        {
                            // Favourite state and filter flags are written onto the country before
                            // CopyProperties runs, so the copy is taken after they are set.
                            // CopyRecentMetadata runs last, so its fields override whatever the
                            // copy put in place.
                            ApplyCountryFavoriteState(matchedCountry, favorite);
                            CopyRecentFilterFlags(matchedCountry, recentCountry);
                            matchedCountry.CopyProperties(locationModel);
                            CopyRecentMetadata(locationModel, recentCountry, isCity: false);
                            recentExtended.Add(locationModel);
                        }
                        else if (locationsRecentCache != null && locationsRecentCache.Any(x => string.Equals(x.CountrySlug, recentCountry.CountrySlug, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The lookup ignores case as the cache check does; the null check keeps
                            // a miss out of the list.
                            locationModel = locationsRecentCache.FirstOrDefault(x => string.Equals(x.CountrySlug, recentCountry.CountrySlug, StringComparison.OrdinalIgnoreCase));
                            if (locationModel != null)
                            {
                                recentExtended.Add(locationModel);
                            }
                        }
                        else if (locationsRecent.Any(x => string.Equals(x.CountrySlug, recentCountry.CountrySlug, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The check above always passes for recentCountry itself. This lookup
                            // compares slugs exactly and returns the first recent entry with that
                            // slug, which is recentCountry or an earlier entry with the same slug.
                            locationModel = locationsRecent.FirstOrDefault(x => x.CountrySlug == recentCountry.CountrySlug);
                            if (locationModel != null)
                            {
                                recentExtended.Add(locationModel);
                            }
                        }
                    }
                }
            }

            if (citiesList.Any() && locationsRecent != null)
            {
                if (locationsRecent.Any(x => x.IsCity))
                {
                    foreach (LocationModel recentCity in locationsRecent)
                    {
                        if (recentCity.IsCity)
                        {
                            LocationModel locationModel = new LocationModel();
                            // Cities are matched to recent entries by exact Name, not by slug as
                            // countries are.
                            CityModel matchedCity = citiesList.FirstOrDefault(x => x.Name == recentCity.Name);
                            var favorite = favoritesSafe.FirstOrDefault(x => x.Name == matchedCity?.Name);

                            if (matchedCity != null)
                            {
                                ApplyCityFavoriteState(matchedCity, favorite);
                                CopyRecentFilterFlags(matchedCity, recentCity);
                                matchedCity.CopyProperties(locationModel);
                                CopyRecentMetadata(locationModel, recentCity, isCity: true);
                                recentExtended.Add(locationModel);
                            }
                            else if (locationsRecentCache != null && locationsRecentCache.Any(x => string.Equals(x.Name, recentCity.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                locationModel = locationsRecentCache.FirstOrDefault(x => string.Equals(x.Name, recentCity.Name, StringComparison.OrdinalIgnoreCase));
                                if (locationModel != null)
                                {
                                    recentExtended.Add(locationModel);
                                }
                            }
                            else if (locationsRecent.Any(x => string.Equals(x.Name, recentCity.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Returns the first recent entry with exactly the same Name, which
                                // may be recentCity itself.
                                locationModel = locationsRecent.FirstOrDefault(x => x.Name == recentCity.Name);
                                if (locationModel != null)
                                {
                                    recentExtended.Add(locationModel);
                                }
                            }
                        }
                    }
                }
            }

            // Entries that are null or have a blank Name are dropped before the list goes to
            // DeduplicateRecentLocations.
            var validRecents = Common.DeduplicateRecentLocations(recentExtended
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Name)));

            // A favourite is marked supported when a current country or city has the same name,
            // ignoring case. For example, "sweden" matches "Sweden".
            UpdateFavoriteProtocolSupport(favoritesSafe, sortedCountries, citiesList);

            for (int i = 0; i < sortedCountries.Count; i++)
            {
                // Every country's favourite state is set here from exact Name matches, including
                // countries that appear in no recent entry.
                if (favoritesSafe.FirstOrDefault(x => x.Name == sortedCountries[i].Name) != null)
                {
                    sortedCountries[i].FavImgSource = Properties.Resources.FavoriteIconSelected;
                    sortedCountries[i].IsFavorite = true;
                }
                else
                {
                    sortedCountries[i].FavImgSource = Properties.Resources.FavoriteIconUnSelected;
                    sortedCountries[i].IsFavorite = false;
                }

                var countryCities = citiesList.Where(y => y.CountrySlug == sortedCountries[i].CountrySlug).ToList();
                // The ISO code is upper-cased, with the slug as a fallback. ISOCode "se" gives
                // "SE", and a blank ISOCode with slug "de" gives "DE". If both are missing the
                // result is null.
                var countryIsoCode = string.IsNullOrWhiteSpace(sortedCountries[i].ISOCode)
                    ? sortedCountries[i].CountrySlug?.ToUpperInvariant()
                    : sortedCountries[i].ISOCode.ToUpperInvariant();
                foreach (var cityItem in countryCities)
                {
                    // The cities are the same objects held in result.Cities, so the code written
                    // here shows up there too.
                    cityItem.CountryIsoCode = countryIsoCode;
                }
                // This takes the first city in the order the cities list was passed in, or an
                // empty string if the country has none.
                sortedCountries[i].FastestCityName = countryCities.FirstOrDefault()?.Name ?? string.Empty;
                // A single city counts as no cities: one city gives false, and two give true.
                sortedCountries[i].HasCities = countryCities.Count > 1;
                sortedCountries[i].Cities = countryCities;
            }

            // This runs after countries and cities are final. It can also set ProtocolSupported on
            // cache entries and recent entries the caller owns.
            UpdateRecentProtocolSupport(validRecents, sortedCountries, citiesList);

            result.Countries = sortedCountries;
            result.Cities = citiesList;
            // Deduplication runs a second time, on the list whose ProtocolSupported flags were
            // just set.
            result.LocationsRecent = Common.DeduplicateRecentLocations(validRecents);
            return result;
        }

        /// <summary>
        /// Sets the selected or unselected favourite icon together with IsFavorite, so the two
        /// always agree.
        /// </summary>
        private static void ApplyCountryFavoriteState(CountryModel target, LocationModel favorite)
        {
            if (favorite != null)
            {
                target.FavImgSource = Properties.Resources.FavoriteIconSelected;
                target.IsFavorite = true;
            }
            else
            {
                target.FavImgSource = Properties.Resources.FavoriteIconUnSelected;
                target.IsFavorite = false;
            }
        }

        private static void ApplyCityFavoriteState(CityModel target, LocationModel favorite)
        {
            if (favorite != null)
            {
                target.FavImgSource = Properties.Resources.FavoriteIconSelected;
                target.IsFavorite = true;
            }
            else
            {
                target.FavImgSource = Properties.Resources.FavoriteIconUnSelected;
                target.IsFavorite = false;
            }
        }

        private static void CopyRecentFilterFlags(CountryModel target, LocationModel source)
        {
            // Filter flags from the recent entry go onto the country, so CopyProperties can carry
            // them into the new model.
            target.AddedWithVirtualFilter = source.AddedWithVirtualFilter;
            target.AddedWithTorFilter = source.AddedWithTorFilter;
            target.AddedWithQRFilter = source.AddedWithQRFilter;
            target.AddedWithP2pFilter = source.AddedWithP2pFilter;
            target.AddedWithObfFilter = source.AddedWithObfFilter;
        }

        private static void CopyRecentFilterFlags(CityModel target, LocationModel source)
        {
            target.AddedWithVirtualFilter = source.AddedWithVirtualFilter;
            target.AddedWithTorFilter = source.AddedWithTorFilter;
            target.AddedWithQRFilter = source.AddedWithQRFilter;
            target.AddedWithP2pFilter = source.AddedWithP2pFilter;
            target.AddedWithObfFilter = source.AddedWithObfFilter;
        }

        /// <summary>
        /// IsCity comes from the caller, not from the source entry. Rank and IsP2P are copied only
        /// for countries. For cities they keep whatever CopyProperties gave them.
        /// </summary>
        private static void CopyRecentMetadata(LocationModel model, LocationModel source, bool isCity)
        {
            model.DateCreated = source.DateCreated;
            model.IsCity = isCity;
            model.NasIdentifier = source.NasIdentifier;
            model.GotThumbsUp = source.GotThumbsUp;
            model.GotThumbsDown = source.GotThumbsDown;
            model.AddedWithObfFilter = source.AddedWithObfFilter;
            model.AddedWithP2pFilter = source.AddedWithP2pFilter;
            model.AddedWithQRFilter = source.AddedWithQRFilter;
            model.AddedWithTorFilter = source.AddedWithTorFilter;
            model.AddedWithVirtualFilter = source.AddedWithVirtualFilter;
            if (!isCity)
            {
                model.Rank = source.Rank;
                model.IsP2P = source.IsP2P;
            }
        }

        private static void UpdateFavoriteProtocolSupport(IList<LocationModel> favorites, IList<CountryModel> countries, IList<CityModel> cities)
        {
            if (favorites == null || favorites.Count == 0)
            {
                return;
            }

            // A favourite that names a location no longer in the country or city lists gets
            // ProtocolSupported false. A favourite is not removed.
            for (var index = 0; index < favorites.Count; index++)
            {
                if (!favorites[index].IsCity)
                {
                    var country = countries.FirstOrDefault(x => string.Equals(x.Name, favorites[index].Name, StringComparison.OrdinalIgnoreCase));
                    favorites[index].ProtocolSupported = country != null;
                }
                else
                {
                    var city = cities.FirstOrDefault(x => string.Equals(x.Name, favorites[index].Name, StringComparison.OrdinalIgnoreCase));
                    favorites[index].ProtocolSupported = city != null;
                }
            }
        }

        private static void UpdateRecentProtocolSupport(IList<LocationModel> recents, IList<CountryModel> countries, IList<CityModel> cities)
        {
            if (recents == null || recents.Count == 0)
            {
                return;
            }

            // Country entries are compared by name with countries and city entries with cities,
            // ignoring case. A recent city whose name matches only a country is marked
            // unsupported.
            for (var index = 0; index < recents.Count; index++)
            {
                if (!recents[index].IsCity)
                {
                    var country = countries.FirstOrDefault(x => string.Equals(x.Name, recents[index]?.Name, StringComparison.OrdinalIgnoreCase));
                    recents[index].ProtocolSupported = country != null;
                }
                else
                {
                    var city = cities.FirstOrDefault(x => string.Equals(x.Name, recents[index].Name, StringComparison.OrdinalIgnoreCase));
                    recents[index].ProtocolSupported = city != null;
                }
            }
        }
    }
}
