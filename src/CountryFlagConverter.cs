/*
 * Turns a server option into a Country record for the server list. A flag at the start of the
 * name, either two regional indicator symbols or one of three tag sequences, becomes a region
 * code. That code's PNG is loaded from application resources and cached, and the rest of the name
 * becomes the title. The single-value Convert handles one server, and the multi-value Convert adds
 * metrics text and, for the automatic option, the server chosen for it. Both ConvertBack methods
 * push nothing back.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Aldemex.Windows;

// Отделяет флаг страны в начале названия сервера и подставляет его изображение.
public sealed class CountryFlagConverter : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// A name without a recognised flag, or whose image is missing, is returned untrimmed with no
    /// image. Example: "  🇩🇪 Berlin" trims, yields region de with skip 4 and title Berlin. A name
    /// that is only a flag gets the title Сервер. Source text is set only for the Selected
    /// parameter on a server that is not imported.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var server = value as ServerOption;
        var name = server?.Name ?? "";
        var source = parameter as string == "Selected" && server is { Imported: false }
            ? "Сервер подписки" : "";
        var trimmed = name.TrimStart();
        var (region, skip) = Prefix(trimmed);
        if (region is not null && Load(region) is { } flag)
        {
            var title = trimmed[skip..].TrimStart();
            return new Country(title.Length == 0 ? "Сервер" : title, flag, source);
        }
        return new Country(name, null, source);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    // values[0]: сервер, values[1]: строка метрик, values[2]: сервер, выбранный автоматически.
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns DoNothing when the first value is not a ServerOption.
        if (values[0] is not ServerOption server
            || Convert(server, targetType, parameter, culture) is not Country country)
            return Binding.DoNothing;
        // For the automatic option with a resolved server, the resolved server's flag and title
        // are shown after the option's own name and a middle dot. The metrics move to the subtitle
        // with leading spaces and bullets stripped.
        if (server == ServerOption.Automatic && values.Length > 2
            && values[2] is VpnServer resolved
            && Convert(new ServerOption(resolved.Name, resolved), targetType, parameter, culture)
               is Country route)
            return route with
            {
                Title = server.Name + " · " + route.Title,
                Resolved = true,
                Subtitle = (values[1] as string ?? "").TrimStart(' ', '•')
            };
        // Otherwise the metrics string, or an empty one, is attached unchanged.
        return country with { Metrics = values[1] as string ?? "" };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return Enumerable.Repeat<object>(Binding.DoNothing, targetTypes.Length).ToArray();
    }

    private const int RegionalA = 0x1F1E6;

    // Возвращает код региона и длину флага в начале названия.
    private static (string? Code, int Skip) Prefix(string name)
    {
        // Each regional indicator is a supplementary-plane character of two UTF-16 units, so a
        // two-letter flag needs at least four. Each letter is the character's offset from
        // RegionalA, so RegionalA+3 followed by RegionalA+4 gives de with skip 4.
        if (name.Length >= 4 && Rune.TryGetRuneAt(name, 0, out var first)
            && first.Value is >= RegionalA and < RegionalA + 26
            && Rune.TryGetRuneAt(name, first.Utf16SequenceLength, out var second)
            && second.Value is >= RegionalA and < RegionalA + 26)
            return ("" + (char)('a' + first.Value - RegionalA) + (char)('a' + second.Value - RegionalA),
                first.Utf16SequenceLength + second.Utf16SequenceLength);
        // Флаги Англии, Шотландии и Уэльса задаются последовательностями тегов.
        if (name.StartsWith("🏴\U000E0067\U000E0062\U000E0065\U000E006E\U000E0067\U000E007F", StringComparison.Ordinal))
            return ("gb-eng", 14);
        if (name.StartsWith("🏴\U000E0067\U000E0062\U000E0073\U000E0063\U000E0074\U000E007F", StringComparison.Ordinal))
            return ("gb-sct", 14);
        if (name.StartsWith("🏴\U000E0067\U000E0062\U000E0077\U000E006C\U000E0073\U000E007F", StringComparison.Ordinal))
            return ("gb-wls", 14);
        // Anything else, including a single regional indicator, has no region, and Convert keeps
        // the full name.
        return (null, 0);
    }

    /// <summary>
    /// Static, so every converter instance shares one lookup per region code.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Flags = new();

    private static BitmapSource? Load(string region)
    {
        if (!Flags.TryGetValue(region, out var bitmap))
        {
            try
            {
                // Looks up Flags/<code>.png relative to the application. A null stream leaves
                // bitmap null.
                if (Application.GetResourceStream(new Uri($"Flags/{region}.png", UriKind.Relative)) is { } resource)
                    using (var stream = resource.Stream)
                    {
                        // OnLoad reads the whole image before the stream is disposed, and Freeze
                        // lets the bitmap be shared across threads and bindings.
                        bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None,
                            BitmapCacheOption.OnLoad);
                        bitmap.Freeze();
                    }
            }
            catch (IOException) { }
            Flags[region] = bitmap;                     // negative result cached too
        }
        return bitmap;
    }

    /// <summary>
    /// Subtitle holds the source text or, for a resolved automatic route, the metrics. Resolved
    /// marks that route case.
    /// </summary>
    private record Country(string Title, BitmapSource? Image, string Subtitle,
        string Metrics = "", bool Resolved = false);
}
