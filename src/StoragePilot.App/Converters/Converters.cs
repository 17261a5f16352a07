/*
 * Four WinUI binding converters turn bound values into display values: byte counts into size text,
 * risk levels into colored brushes, and booleans into visibility or their negation. Each one
 * returns a fixed fallback when the bound value is not of the expected type, and only
 * InverseBoolConverter can convert back.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;

namespace StoragePilot.App.Converters;

public class FileSizeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed long is formatted; an int or any other numeric type falls through to "0 B"
        // instead of being converted.
        if (value is long bytes)
            return DriveInfoModel.FormatBytes(bytes);
        return "0 B";
    }

    /// <summary>
    /// UnsetValue tells the binding engine there is no value, so a two-way binding does not write
    /// back to its source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => DependencyProperty.UnsetValue;
}

public class RiskToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is RiskLevel risk)
        {
            // Protected, any unlisted enum value and a non-RiskLevel input all end up with the
            // same gray brush.
            return risk switch
            {
                RiskLevel.Safe => new SolidColorBrush(Colors.MediumSeaGreen),
                RiskLevel.LowRisk => new SolidColorBrush(Colors.DarkOrange),
                RiskLevel.Review => new SolidColorBrush(Colors.IndianRed),
                RiskLevel.Protected => new SolidColorBrush(Colors.Gray),
                _ => new SolidColorBrush(Colors.Gray)
            };
        }
        return new SolidColorBrush(Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => DependencyProperty.UnsetValue;
}

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool b)
            return b ? Visibility.Visible : Visibility.Collapsed;
        // Null or any non-bool input collapses the element, so an unset binding hides it.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => DependencyProperty.UnsetValue;
}

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null or non-bool input counts as false and yields true; negation undoes itself, so the same
    /// expression serves both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => !(value is bool b && b);
}
