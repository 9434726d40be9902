// Replacement for the CommunityToolkit.Maui package (not served here): only the converter the app uses.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

/// <summary>Turns a bool into its opposite, both ways.</summary>
public class InvertedBoolConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : value;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Convert(value, targetType, parameter, culture);
}
