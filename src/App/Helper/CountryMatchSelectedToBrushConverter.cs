/*
 * Chooses the background brush for a country row in a multi-binding: values[0] is the row's
 * CountryModel and values[1] is the selected one. It returns the selected brush only when both are
 * CountryModels with non-empty slugs that match ignoring case. Too few values, a wrong type or a
 * missing slug all give the default brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using TalveTro.App.ViewModels;
using TalveTro.Entity.Models;

namespace TalveTro.App.Helper;

public class CountryMatchSelectedToBrushConverter : IMultiValueConverter
{
    private static readonly SolidColorBrush SelectedBrush =
        new SolidColorBrush(Color.FromRgb(165, 214, 167));
    private static readonly SolidColorBrush DefaultBrush =
        new SolidColorBrush(Color.FromRgb(229, 231, 235));

    static CountryMatchSelectedToBrushConverter()
    {
        // Frozen brushes are immutable, so the two shared static instances can be returned from
        // every Convert call and used on any thread.
        SelectedBrush.Freeze();
        DefaultBrush.Freeze();
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 2)
            return DefaultBrush;

        CountryModel rowModel = values[0] as CountryModel;
        CountryModel selectedModel = values[1] as CountryModel;

        if (selectedModel == null || string.IsNullOrEmpty(selectedModel.CountrySlug))
            return DefaultBrush;

        if (rowModel == null || string.IsNullOrEmpty(rowModel.CountrySlug))
            return DefaultBrush;

        if (!string.Equals(rowModel.CountrySlug, selectedModel.CountrySlug, StringComparison.OrdinalIgnoreCase))
            return DefaultBrush;

        return SelectedBrush;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // One-way only, because a brush cannot be turned back into the two country models.
        throw new NotSupportedException();
    }
}
