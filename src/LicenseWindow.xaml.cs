/*
 * Runs a window where the user activates, re-verifies or releases a recording license key through
 * a license service, or opens a store page to buy one. The constructor sets the first status
 * message from the service's authorization and trial state. Both action buttons go through
 * SubmitAsync, which sends an action with the trimmed key and shows the reply. It then resets the
 * controls according to whether a license is now saved. Once the service reports the key active or
 * deactivated, any key still kept in the settings is cleared.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DranoRen.App.Models;
using DranoRen.App.Services;

namespace DranoRen.App;

/// <summary>商店授权窗口，只保存授权码。</summary>
public partial class LicenseWindow : Window
{
    private readonly AppSettings _settings;
    private readonly SettingsService _service;
    private readonly RecordingLicenseService? _licenses;
    private readonly bool _resumeRecording;
    /// <summary>
    /// The service comes from RecordingLicenseService.TryGetCurrent(), and a null result opens the
    /// window with saving disabled.
    /// </summary>
    public LicenseWindow(AppSettings settings, SettingsService service, bool resumeRecording = false) : this(settings, service, RecordingLicenseService.TryGetCurrent(), resumeRecording) { }

    internal LicenseWindow(AppSettings settings, SettingsService service, RecordingLicenseService? licenses, bool resumeRecording = false)
    {
        // The status is checked in this order: authorized, then needs a recheck, then trial not
        // started, then days left; zero or fewer days shows the expired message. The box shows the
        // service's saved license first and falls back to the settings key.
        InitializeComponent(); _settings = settings; _service = service; _licenses = licenses; _resumeRecording = resumeRecording; if (_licenses == null) { LicenseSaveButton.IsEnabled = false; DeactivateButton.Visibility = Visibility.Collapsed; StatusText.Text = LocalizationService.T("RecordingLicense.Storage"); return; } LicenseBox.Text = _licenses.SavedLicense ?? settings.LicenseKey ?? string.Empty; UpdateControls(); StatusText.Text = _licenses.IsAuthorized ? LocalizationService.T("RecordingLicense.Authorized") : _licenses.NeedsVerification ? LocalizationService.T("RecordingLicense.Recheck") : !_licenses.TrialStarted ? LocalizationService.T("RecordingLicense.First") : _licenses.TrialDaysRemaining > 0 ? LocalizationService.F("RecordingLicense.Days", _licenses.TrialDaysRemaining) : LocalizationService.T("RecordingLicense.Expired");
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    /// <summary>
    /// With a saved license, the box is locked, the main button becomes verify, and deactivate
    /// replaces buy.
    /// </summary>
    private void UpdateControls() { bool activated = _licenses?.SavedLicense != null; LicenseBox.IsReadOnly = activated; LicenseSaveButton.Content = LocalizationService.T(activated ? "RecordingLicense.Verify" : "RecordingLicense.Activate"); DeactivateButton.Visibility = activated ? Visibility.Visible : Visibility.Collapsed; BuyButton.Visibility = activated ? Visibility.Collapsed : Visibility.Visible; LicenseCancelButton.Content = LocalizationService.T(activated ? "关闭" : "取消"); }
    /// <summary>
    /// Sends "activate" when no license is saved and "validate" otherwise.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await SubmitAsync(_licenses?.SavedLicense == null ? "activate" : "validate");
    private async void Deactivate_Click(object sender, RoutedEventArgs e) => await SubmitAsync("deactivate");
    private async Task SubmitAsync(string action)
    {
        // Both buttons stay disabled until the finally block, so a second click cannot start
        // another request.
        if (_licenses == null) return; LicenseSaveButton.IsEnabled = DeactivateButton.IsEnabled = false; StatusText.Text = LocalizationService.T("RecordingLicense.Working");
        // When the window was opened to resume recording and is still visible, a successful
        // activation closes it with DialogResult true; finally still runs after that return. Error
        // codes that are not listed show the network message.
        try { var reply = await _licenses.RequestAsync(action, LicenseBox.Text.Trim()); if (reply.Status is "active" or "deactivated") { if (_settings.LicenseKey != null) { _settings.LicenseKey = null; _service.Save(_settings); } LicenseBox.Text = _licenses.SavedLicense ?? string.Empty; StatusText.Text = reply.Status == "active" ? LocalizationService.F("RecordingLicense.Active", reply.Devices, reply.MaximumDevices) : LocalizationService.T("RecordingLicense.Released"); if (_resumeRecording && reply.Status == "active" && IsVisible) { DialogResult = true; return; } } else StatusText.Text = LocalizationService.T(reply.Error switch { "device_limit" => "RecordingLicense.Limit", "revoked" => "RecordingLicense.Revoked", "not_activated" or "invalid_license" => "RecordingLicense.Invalid", _ => "RecordingLicense.Network" }); }
        catch { StatusText.Text = LocalizationService.T("RecordingLicense.Storage"); }
        finally { LicenseSaveButton.IsEnabled = DeactivateButton.IsEnabled = true; UpdateControls(); }
    }
    /// <summary>
    /// Uses the first two characters of the current language, so "zh-CN" becomes "zh", and opens
    /// the page through the shell.
    /// </summary>
    internal static void OpenStore() { var language = LocalizationService.Instance.Language[..2]; Process.Start(new ProcessStartInfo("https://store.example/" + language + "#pricing") { UseShellExecute = true }); }
    /// <summary>
    /// If the browser cannot be started, the store address is shown in the status text instead.
    /// </summary>
    private void Buy_Click(object sender, RoutedEventArgs e) { try { OpenStore(); } catch { StatusText.Text = "https://store.example"; } }
}
