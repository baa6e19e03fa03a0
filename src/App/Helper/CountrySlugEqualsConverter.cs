/*
 * Multi-binding converter that yields true when a row's slug string in values[0] equals the
 * selected slug, ignoring case. The selected slug is read from values[1], which may be a
 * CountryModel or a plain string. The static SlugsMatch does the work and first checks
 * DashboardLocationHelper's Popular-row checkmark flag, so no row is marked while that flag is
 * off.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using TalveTro.Entity.Models;

namespace TalveTro.App.Helper;

/// <summary>Compares country slug strings for list selection checkmarks.</summary>
public class CountrySlugEqualsConverter : IMultiValueConverter
{
    public static bool SlugsMatch(object[] values)
    {
        if (!DashboardLocationHelper.ShouldShowDashboardPopularSelectionCheckmark)
            return false;

        if (values == null || values.Length < 2)
            return false;

        string rowSlug = values[0] as string;
        if (string.IsNullOrWhiteSpace(rowSlug))
            return false;

        string selectedSlug = null;
        // Any other type in values[1], null included, leaves selectedSlug null, so the result is
        // false.
        if (values[1] is CountryModel selected)
            selectedSlug = selected.CountrySlug;
        else if (values[1] is string slug)
            selectedSlug = slug;

        if (string.IsNullOrWhiteSpace(selectedSlug))
            return false;

        return string.Equals(rowSlug, selectedSlug, StringComparison.OrdinalIgnoreCase);
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        return SlugsMatch(values);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
