/*
 * Value converters for MainFormView bindings: connection state to status colour, connect-button
 * text and background, and byte counts to short size strings. ConnectionBrushes holds the shared
 * brushes and a single rule for what counts as connected; the colour, text and background
 * converters all use it, so they always agree. Each converter is one-way, and every ConvertBack
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

// Namespace ZalraZo: MainFormView's code-behind (ZalraZo.Avalonia/MVVM/Views/MainFormView.axaml.cs)
// creates these converters and finds them through its `using ZalraZo;`.
namespace ZalraZo;

/// <summary>
/// The brushes are created once and shared by every converter instance.
/// </summary>
internal static class ConnectionBrushes
{
    public static readonly IBrush Connected = new SolidColorBrush(Color.Parse("#FF1B8A3A"));
    public static readonly IBrush Disconnected = new SolidColorBrush(Color.Parse("#FFC62828"));
    public static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#FF0078D4"));

    /// <summary>IsConnected (bool) or ConnectionStatus (string, e.g. "Connected"/"Disconnected").</summary>
    public static bool IsConnected(object? value) => value switch
    {
        bool b => b,
        string s => s.StartsWith("Connected", StringComparison.OrdinalIgnoreCase),
        _ => false
    };
}

/// <summary>Connection state → status colour (green connected, red otherwise).</summary>
public class ConnectionStatusToColorConverter : IValueConverter
{
    /// <summary>
    /// Any value that is neither a bool nor a string, including null, counts as disconnected.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ConnectionBrushes.IsConnected(value) ? ConnectionBrushes.Connected : ConnectionBrushes.Disconnected;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>IsConnected → "Disconnect" / "Connect".</summary>
public class ConnectButtonTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ConnectionBrushes.IsConnected(value) ? "Disconnect" : "Connect";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>IsConnected → connect button background (red to disconnect, accent to connect).</summary>
public class ConnectButtonBackgroundConverter : IValueConverter
{
    /// <summary>
    /// While connected, the button shows the red Disconnected brush, because pressing it then
    /// disconnects.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ConnectionBrushes.IsConnected(value) ? ConnectionBrushes.Disconnected : ConnectionBrushes.Accent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Connect button foreground: white on both backgrounds.</summary>
public class ConnectButtonForegroundConverter : IValueConverter
{
    /// <summary>
    /// Ignores the value, since both backgrounds use white text.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Brushes.White;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Byte count → "12.3 MB"; empty for null/negative (e.g. folders).</summary>
public class FileSizeConverter : IValueConverter
{
    /// <summary>
    /// The loop below stops at the last unit, so very large sizes stay in TB.
    /// </summary>
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        long bytes;
        try
        {
            // null and any non-IConvertible value give an empty string; strings are parsed with
            // the invariant culture, so "abc" throws FormatException and also gives an empty
            // string.
            if (value is not IConvertible convertible) return string.Empty;
            bytes = convertible.ToInt64(CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return string.Empty;
        }
        if (bytes < 0) return string.Empty;

        double size = bytes;
        var unit = 0;
        // Divides by 1024 until the value drops below 1024; for example, 1536 becomes 1.5 with
        // unit KB, and 2^50 bytes gives "1024.0 TB".
        while (size >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // Sizes under 1024 print as whole bytes, e.g. "1023 B"; larger sizes use one decimal in
        // the caller's culture, so the decimal separator may be a comma.
        return unit == 0
            ? $"{bytes} {Units[0]}"
            : size.ToString("0.0", culture) + " " + Units[unit];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
