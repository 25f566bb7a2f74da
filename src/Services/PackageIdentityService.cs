using DranoRen.App.Native;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace DranoRen.App.Services;

/// <summary>
/// Start-with-Windows lives in two places: a packaged build owns a StartupTask declared in its
/// manifest, an unpackaged one a value under the HKCU Run key.
/// </summary>
internal static class PackageIdentityService
{
    private const string StartupTaskId = "TuckDockStartup";
    internal static bool IsPackaged { get; } = HasPackageIdentity();

    /// <summary>
    /// Asked for its name with an empty buffer, a packaged process gets ERROR_INSUFFICIENT_BUFFER
    /// and an unpackaged one APPMODEL_ERROR_NO_PACKAGE (15700).
    /// </summary>
    private static bool HasPackageIdentity()
    {
        uint length = 0;
        return NativeMethods.GetCurrentPackageFullName(ref length, 0) != 15700;
    }

    /// <summary>
    /// Whether the app starts with Windows, or null when that cannot be read (a missing task
    /// declaration, a registry refusal), so the saved setting stands.
    /// </summary>
    internal static bool? TryReadStartupEnabled()
    {
        try
        {
            if (IsPackaged)
                return GetStartupTask().State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return key?.GetValue("TuckDock") is not null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Enabling may be refused (the user turned it off in Task Manager or Settings); the task's
    /// state then stays disabled, and the next Load reads that back.
    /// </summary>
    internal static void SetPackagedStartup(bool enabled)
    {
        var task = GetStartupTask();
        if (enabled) task.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
        else task.Disable();
    }

    private static StartupTask GetStartupTask() => StartupTask.GetAsync(StartupTaskId).AsTask().GetAwaiter().GetResult();
}
