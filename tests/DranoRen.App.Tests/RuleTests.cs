/*
 * Checks pure rules of the services without WPF: video output size, GIF export length, OCR line
 * merging, theme choice, language codes, and string lookup and formatting.
 */
using System.Text.Json;
using DranoRen.App.Services;

namespace DranoRen.App.Tests;

public class RuleTests
{
    [Theory]
    [InlineData(2560, 1441, 1280, 1280, 722)]
    [InlineData(1000, 501, 0, 1000, 502)]
    [InlineData(800, 600, 3840, 800, 600)]
    [InlineData(4000, 1000, 100, 480, 120)]
    [InlineData(8000, 2000, 9999, 3840, 960)]
    public void The_video_size_fits_the_longest_side_and_stays_even(int width, int height, int maxDimension, int outputWidth, int outputHeight) =>
        Assert.Equal((outputWidth, outputHeight), VideoRecordingService.OutputSize(width, height, maxDimension));

    [Fact]
    public void A_video_area_under_4_pixels_is_refused() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoRecordingService.OutputSize(100, 3, 0));

    [Theory]
    [InlineData(0, false)]
    [InlineData(29.9, true)]
    [InlineData(30, false)]
    public void Only_videos_under_30_seconds_export_as_GIF(double seconds, bool allowed) =>
        Assert.Equal(allowed, VideoGifExportService.CanExport(TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData("hello\r\n  world ", "hello world")]
    [InlineData("你好\n世界", "你好世界")]
    [InlineData("end.\n\n\n\nNext", "end.\n\nNext")]
    [InlineData(" \n ", "")]
    public void OCR_lines_merge_and_paragraphs_stay(string text, string merged) =>
        Assert.Equal(merged, OcrService.MergeLineBreaks(text));

    [Theory]
    [InlineData("Dark", 1, true)]
    [InlineData("Light", 0, false)]
    [InlineData("System", 0, true)]
    [InlineData("System", 1, false)]
    [InlineData("System", "0", false)]
    [InlineData("System", null, false)]
    public void The_theme_follows_the_choice_or_the_system(string theme, object? appsUseLightTheme, bool dark) =>
        Assert.Equal(dark, ThemeService.ResolveIsDark(theme, appsUseLightTheme));

    [Theory]
    [InlineData(null, "zh-CN")]
    [InlineData("English", "en-US")]
    [InlineData("fr-FR", "fr-FR")]
    [InlineData("xx-XX", "zh-CN")]
    public void Languages_normalize(string? language, string normalized) =>
        Assert.Equal(normalized, LocalizationService.NormalizeLanguage(language));

    // Only the default zh-CN is reachable here: LocalizationService.Apply, the one way to change
    // the language, needs WPF.
    [Fact]
    public void T_looks_a_key_up_in_zh_CN_and_otherwise_gives_the_key()
    {
        // The embedded table maps each key to an array whose first entry is the zh-CN text.
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("TuckDock.Strings.json")!;
        var strings = JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;

        Assert.Equal(strings["Shelves.KeepDefault"][0], LocalizationService.T("Shelves.KeepDefault"));
        // An unknown key comes back unchanged.
        Assert.Equal("No.Such.Key", LocalizationService.T("No.Such.Key"));
    }

    [Fact]
    public void F_fills_the_placeholders() =>
        Assert.Equal("a.txt 等 3 个文件", LocalizationService.F("{0} 等 {1} 个文件", "a.txt", 3));
}
