/*
 * Helpers for shelf files: decoding images into frozen bitmaps, building a save dialog filtered by
 * the item's extension, and copying an item to a new location with the same extension.
 */
using System.IO;
using System.Windows.Media.Imaging;
using DranoRen.App.Models;
using DranoRen.App.Services;
using Microsoft.Win32;

namespace DranoRen.App.ViewModels;

internal static class ShelfFileService
{
    internal static BitmapSource LoadImage(string path, int thumbnailWidth = 0)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the stream can be disposed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // A width of 0 decodes at full size; a positive width scales the thumbnail and keeps the
        // aspect ratio.
        image.DecodePixelWidth = thumbnailWidth;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap usable from threads other than the one that created it.
        image.Freeze();
        return image;
    }

    internal static SaveFileDialog CreateSaveDialog(ShelfItem item)
    {
        var extension = Path.GetExtension(item.SourcePath);
        return new SaveFileDialog
        {
            FileName = Path.GetFileName(item.SourcePath),
            DefaultExt = extension,
            Filter = string.IsNullOrEmpty(extension)
                ? LocalizationService.T("所有文件|*.*")
                : LocalizationService.F("{0} 文件|*{1}", extension.TrimStart('.').ToUpperInvariant(), extension),
            AddExtension = true,
            OverwritePrompt = true
        };
    }

    internal static void SaveCopy(string sourcePath, string destinationPath)
    {
        // Paths are resolved and compared case-insensitively, so relative or differently cased
        // paths to the same file are rejected.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(LocalizationService.T("请选择不同的位置或文件名，不能覆盖正在收纳的原文件。"));
        }

        var extension = Path.GetExtension(sourcePath);
        if (!string.Equals(extension, Path.GetExtension(destinationPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(LocalizationService.F("保存副本不会转换格式，请保留 {0} 扩展名。", extension));
        }
        // Overwriting is allowed because the dialog's overwrite prompt has already asked the user.
        File.Copy(sourcePath, destinationPath, overwrite: true);
    }
}
