/*
 * Converters of the server list's item template: the icon of a catalogue server, the server's id,
 * and whether a row's id is the server chosen in the list, which shows the selection mark.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Aldemex.Windows;

// Серверу каталога — значок глобуса; у пунктов «Автоматически» и «Профиль из файла» значка нет.
public sealed class ServerIconConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is VpnServer ? Application.Current.FindResource("GlobeIcon") : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

public sealed class ServerIconIdConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value as VpnServer)?.Id;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

// values[0]: id сервера строки, values[1]: список серверов.
public sealed class SelectedServerIconMarkConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values[0] is Guid id && values[1] is ComboBox { SelectedItem: ServerOption { Server: { } chosen } }
            && chosen.Id == id;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        Enumerable.Repeat<object>(Binding.DoNothing, targetTypes.Length).ToArray();
}
