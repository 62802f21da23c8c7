/*
 * Three one-way value converters that turn a bound value into an opacity, a brush or a row
 * background for views. Each Convert only tests for a boxed true, or for a CalibrationData with
 * HasError set, so null, false and any other value get the fallback. Every ConvertBack throws
 * NotSupportedException, so a two-way binding through one of them fails when it writes back.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ZalraZo.Avalonia.MVVM.Models;

namespace ZalraZo.Avalonia.MVVM.ValueConverters;

/// <summary>true → fully opaque, false → dimmed (ConvertDataView format options).</summary>
public class BoolToOpacityConverter : IValueConverter
{
    /// <summary>
    /// The pattern value is true matches only a boxed bool, so the string "True", or a nullable
    /// bool holding null, gives FalseOpacity.
    /// </summary>
    public double TrueOpacity { get; set; } = 1.0;
    public double FalseOpacity { get; set; } = 0.4;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? TrueOpacity : FalseOpacity;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>true → green brush, false → red brush.</summary>
public class BooleanToColorConverter : IValueConverter
{
    public IBrush TrueBrush { get; set; } = Brushes.Green;
    public IBrush FalseBrush { get; set; } = Brushes.Red;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? TrueBrush : FalseBrush;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Row background: light red for a calibration row with an error, otherwise transparent (ShowAllCalibrationView).</summary>
public class ObjectToErrorBrushConverter : IValueConverter
{
    /// <summary>
    /// Static readonly, so one brush is made when the type is first used and is shared by every
    /// instance and call.
    /// </summary>
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#FFFFD6D6"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is CalibrationData { HasError: true } ? ErrorBrush : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
