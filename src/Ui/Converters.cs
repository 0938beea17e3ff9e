/*
 * Value converters for bindings: one maps a check State to a fixed colour brush, one negates a
 * bool, and one turns a value into Visible or Collapsed. Each ConvertBack returns
 * Binding.DoNothing, so they only work one way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Mirage.Check.Checks;

namespace Mirage.Check.Ui;

public sealed class StateBrush : IValueConverter
{
    public static readonly SolidColorBrush Ok = B("#4CD07D");
    public static readonly SolidColorBrush Warn = B("#FFB547");
    public static readonly SolidColorBrush Problem = B("#E0563F");
    public static readonly SolidColorBrush Info = B("#8FB6E8");
    public static readonly SolidColorBrush Running = B("#FF6A1A");
    public static readonly SolidColorBrush Idle = B("#6E6258");

    /// <summary>
    /// Freezing makes the brushes unchangeable, so one instance can be shared across threads and
    /// bindings.
    /// </summary>
    private static SolidColorBrush B(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Anything that is not a State, and any State not listed, gets Idle.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is State s
        ? (s switch { State.Ok => Ok, State.Warn => Warn, State.Problem => Problem, State.Info => Info, State.Running => Running, _ => Idle })
        : Idle;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public sealed class Not : IValueConverter
{
    public static readonly Not Instance = new();
    /// <summary>
    /// Non-bool input, such as null, yields false rather than true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public sealed class Shown : IValueConverter
{
    /// <summary>true -> Visible; collapsed otherwise. An empty string counts as hidden.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Strings show when non-empty, ints when above zero, bools as they are, anything else when
        // not null: 0 and null hide, "x" shows.
        bool show = value is string s ? s.Length > 0 : value is int i ? i > 0 : value is bool b ? b : value != null;
        // Passing "not" as the converter parameter inverts the result.
        if (parameter as string == "not") show = !show;
        return show ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
