/*
 * Holds the current UI language and pushes it into WPF. Apply normalizes the configured language,
 * updates shared application resources such as the interface font and shortcut hints, then raises
 * a change notification. The Text markup extension binds to that language, so each translated
 * string in markup is fetched again through T whenever the notification fires. Translation tables
 * are read from two embedded JSON resources during static initialization.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DranoRen.App.Models;

namespace DranoRen.App.Services;

public sealed partial class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Instance { get; } = new();
    /// <summary>
    /// The null-forgiving operators mean a missing resource or a null JSON result throws during
    /// type initialization.
    /// </summary>
    private static readonly Dictionary<string, string[]> Strings = LoadStrings();
    private static readonly Dictionary<string, string[]> AdditionalStrings = LoadAdditionalStrings();
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Language { get; private set; } = "zh-CN";

    private static Dictionary<string, string[]> LoadStrings()
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("TuckDock.Strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;
    }

    private static Dictionary<string, string[]> LoadAdditionalStrings()
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("TuckDock.Strings.International.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;
    }

    /// <summary>
    /// "English" and "en-US" both become en-US, three other codes pass through, and anything else,
    /// null included, falls back to zh-CN.
    /// </summary>
    public static string NormalizeLanguage(string? language) => language switch
    {
        "English" or "en-US" => "en-US",
        "ja-JP" or "de-DE" or "fr-FR" => language,
        _ => "zh-CN"
    };

    /// <summary>
    /// Translates the template first, then formats it with the current language's culture, so
    /// numbers and dates follow that language.
    /// </summary>
    public static string F(string text, params object[] args) =>
        string.Format(CultureInfo.GetCultureInfo(Instance.Language), T(text), args);

    public static void Apply(AppSettings settings)
    {
        // Set before the hint strings below are built, so F and T already use the new language.
        Instance.Language = NormalizeLanguage(settings.Language);
        var resources = Application.Current.Resources;
        // Japanese uses its own font resource and every other language uses the zh one; the swap
        // is skipped if that resource is absent.
        var fontKey = Instance.Language == "ja-JP" ? "InterfaceFontJa" : "InterfaceFontZh";
        if (resources.Contains(fontKey))
            resources["InterfaceFont"] = resources[fontKey];
        resources["Shortcut.Capture"] = settings.CaptureShortcut;
        resources["Shortcut.Gif"] = settings.GifShortcut;
        resources["Shortcut.Pin"] = settings.PinShortcut;
        resources["Shortcut.CaptureHint"] = F("按 {0} 截图", settings.CaptureShortcut);
        resources["Shortcut.GifHint"] = F("按 {0} 录制 / 停止视频", settings.GifShortcut);
        resources["Recording.Hint"] = T("MP4 · 无声视频") + " · " + settings.GifShortcut;
        resources["Shortcut.Help"] = F("{0} 截图  ·  {1} 录制", settings.CaptureShortcut, settings.GifShortcut);
        // Raising the Language change makes every TextExtension binding rerun its converter.
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(Language)));
    }
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class TextExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Binds to Language only as a change trigger; the converter ignores the value and translates
    /// Key, the fixed converter parameter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(LocalizationService.Language)) { Source = LocalizationService.Instance, Converter = TranslationConverter.Instance, ConverterParameter = Key, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);

    private sealed class TranslationConverter : IValueConverter
    {
        internal static readonly TranslationConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => LocalizationService.T((string)parameter);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
