using System.Globalization;
using System.Windows.Data;
using ELTATOR.App.ViewModels;

namespace ELTATOR.App.Views;

/// <summary>A device's last-seen time, worded by DevicesViewModel.TimeAgo.</summary>
public class TimeAgoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => DevicesViewModel.TimeAgo(value as string);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>The "ID:GB" parameter of SetLimitPresetCommand: the device id bound, the GB as converter parameter.</summary>
public class LimitPresetConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => $"{value}:{parameter}";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
