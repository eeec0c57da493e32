/*
 * Turns a ConnectionState binding value into an indicator colour, one way only.
 */
using Connector.Shared;

namespace Connector.Ui.Converters;

/// <summary>
/// Converts ConnectionState to a colour for visual indication
/// </summary>
public class ConnectionStateToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, a value that is not a ConnectionState, or any state besides Connected and
        // Disconnected falls through to gray.
        return value is ConnectionState state
            ? state switch
            {
                ConnectionState.Connected => Colors.Green,
                ConnectionState.Disconnected => Colors.Red,
                _ => Colors.Gray
            }
            : Colors.Gray;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only source-to-target conversion is supported, so writing a colour back throws.
        throw new NotImplementedException();
    }
}
