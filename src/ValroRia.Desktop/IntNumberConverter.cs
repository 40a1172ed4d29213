namespace ValroRia.Desktop;

/// <summary>
/// A NumberBox gives a double, NaN when it is empty, while the view model's counts are ints. An
/// empty box becomes 0, which the view model's own range checks refuse with their message.
/// </summary>
public sealed class IntNumberConverter : Microsoft.UI.Xaml.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) => System.Convert.ToDouble(value);

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is double number && !double.IsNaN(number) ? (int)Math.Clamp(Math.Round(number), int.MinValue, int.MaxValue) : 0;
}
