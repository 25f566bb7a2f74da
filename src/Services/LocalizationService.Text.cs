namespace DranoRen.App.Services;

public sealed partial class LocalizationService
{
    /// <summary>
    /// Strings.json holds [zh-CN, en-US] and Strings.International.json [ja-JP, de-DE, fr-FR] per
    /// key. A missing or empty translation falls back to English, then to the key itself, which
    /// for the Chinese keys is the zh-CN text.
    /// </summary>
    public static string T(string text)
    {
        var index = Instance.Language switch { "zh-CN" => 0, "en-US" => 1, "ja-JP" => 2, "de-DE" => 3, _ => 4 };
        string? translated = index < 2
            ? Strings.GetValueOrDefault(text)?.ElementAtOrDefault(index)
            : AdditionalStrings.GetValueOrDefault(text)?.ElementAtOrDefault(index - 2);
        if (!string.IsNullOrEmpty(translated)) return translated;
        var english = Strings.GetValueOrDefault(text)?.ElementAtOrDefault(1);
        return string.IsNullOrEmpty(english) ? text : english;
    }
}
