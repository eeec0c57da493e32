/*
 * Turns a ConnectionState binding value into display text, one way only.
 */
using Connector.Shared;

namespace Connector.Ui.Converters;

/// <summary>
/// Converts ConnectionState to display text
/// </summary>
internal class ConnectionStateToTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, a value that is not a ConnectionState, or any state other than Connected and
        // Disconnected yields "Unknown".
        return value is ConnectionState state
            ? state switch
            {
                ConnectionState.Connected => "Connected",
                ConnectionState.Disconnected => "Disconnected",
                _ => "Unknown"
            }
            : "Unknown";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Text cannot be turned back into a state, so every call throws.
        throw new NotImplementedException();
    }
}
