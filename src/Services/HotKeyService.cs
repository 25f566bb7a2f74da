/*
 * Parses, validates and formats keyboard shortcuts, and keeps a set of them registered as global
 * hot keys mapped to app actions. A gesture holds a modifier bitmask (Alt 0x0001, Ctrl 0x0002,
 * Shift 0x0004) plus a WPF key, and the same support rule applies whether it comes from text or
 * from a live key press. The service registers the capture, recording and optional pin shortcuts
 * as one set. It reuses registrations that still apply, rolls back new ones if any step fails, and
 * releases those no longer wanted. Incoming hot-key ids are then mapped back to an action and a
 * gesture.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Input;
using DranoRen.App.Native;
using static DranoRen.App.Native.NativeMethods;

namespace DranoRen.App.Services;

internal readonly record struct HotKeyGesture(uint Modifiers, Key Key)
{
    /// <summary>
    /// Every token but the last must be a distinct known modifier, and the last is the key; for
    /// example, "Ctrl+Shift+5" gives modifiers 0x0006 and key D5, while "Ctrl+Ctrl+A" fails.
    /// </summary>
    internal static bool TryParse(string? text, out HotKeyGesture gesture)
    {
        gesture = default;
        var tokens = text?.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens is null || tokens.Length == 0)
            return false;

        uint modifiers = 0;
        foreach (var token in tokens[..^1])
        {
            var modifier = token.ToLowerInvariant() switch
            {
                "ctrl" or "control" => 0x0002u,
                "alt" => 0x0001u,
                "shift" => 0x0004u,
                _ => 0u
            };
            if (modifier == 0 || (modifiers & modifier) != 0)
                return false;

            modifiers |= modifier;
        }

        var keyText = tokens[^1];
        // A single digit maps to the D0–D9 key names; longer all-digit text is rejected because
        // Enum.TryParse would otherwise accept it as a numeric enum value.
        if (keyText.Length == 1 && char.IsAsciiDigit(keyText[0]))
            keyText = "D" + keyText;
        else if (keyText.All(char.IsAsciiDigit))
            return false;
        if (!Enum.TryParse(keyText, ignoreCase: true, out Key key) || !IsSupported(modifiers, key))
            return false;

        gesture = new HotKeyGesture(modifiers, key);
        return true;
    }

    /// <summary>
    /// Only the Alt, Ctrl and Shift bits are allowed, and Ctrl or Alt is required unless the key is
    /// a bare F-key, so Shift+A fails while F5 passes. Keys are limited to digits, letters, F1–F24
    /// and PrintScreen, and F12 is always refused.
    /// </summary>
    internal static bool IsSupported(uint modifiers, Key key) =>
        (modifiers & ~0x0007u) == 0 &&
        ((modifiers & 0x0003u) != 0 || modifiers == 0 && key is >= Key.F1 and <= Key.F24) &&
        (key is >= Key.D0 and <= Key.D9 or >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F24 || key == Key.PrintScreen) &&
        key != Key.F12;

    /// <summary>
    /// Assigns the gesture even when returning false; any Windows-key modifier makes the gesture
    /// unsupported.
    /// </summary>
    internal static bool TryFromKeyboard(Key key, ModifierKeys modifiers, out HotKeyGesture gesture)
    {
        uint value = 0;
        if (modifiers.HasFlag(ModifierKeys.Alt)) value |= 0x0001u;
        if (modifiers.HasFlag(ModifierKeys.Control)) value |= 0x0002u;
        if (modifiers.HasFlag(ModifierKeys.Shift)) value |= 0x0004u;
        gesture = new HotKeyGesture(value, key);

        return !modifiers.HasFlag(ModifierKeys.Windows) && IsSupported(value, key);
    }

    /// <summary>
    /// Produces text such as "Ctrl + Alt + 5", which TryParse accepts back because it trims tokens
    /// and maps the single digit to D5.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if ((Modifiers & 0x0002u) != 0) parts.Add("Ctrl");
        if ((Modifiers & 0x0001u) != 0) parts.Add("Alt");
        if ((Modifiers & 0x0004u) != 0) parts.Add("Shift");
        parts.Add(Key is >= Key.D0 and <= Key.D9 ? (Key - Key.D0).ToString() : Key.ToString());
        return string.Join(" + ", parts);
    }
}

internal sealed class HotKeyService : IDisposable
{
    private readonly Func<int, uint, uint, bool> _register;
    private readonly Action<int> _unregister;
    /// <summary>
    /// _registrations maps each registered gesture to its id; _actions maps ids of the active set
    /// to actions and is replaced whole on each successful apply.
    /// </summary>
    private readonly Dictionary<HotKeyGesture, int> _registrations = [];
    private Dictionary<int, HotKeyAction> _actions = [];
    private int _nextId = 0x5100;

    /// <summary>
    /// Passes the modifiers to RegisterHotKey for this window with an extra 0x4000 bit set.
    /// </summary>
    internal HotKeyService(IntPtr window)
        : this(
            (id, modifiers, key) => RegisterHotKey(window, id, modifiers | 0x4000, key),
            id => UnregisterHotKey(window, id))
    {
    }

    internal HotKeyService(Func<int, uint, uint, bool> register, Action<int> unregister)
    {
        _register = register;
        _unregister = unregister;
    }

    /// <summary>
    /// With no pin, any previously registered pin gesture is released on success.
    /// </summary>
    internal bool TryApply(string capture, string gif, Action commit, out string error) => TryApply(capture, gif, null, commit, out error);

    internal bool TryApply(string capture, string gif, string? pin, Action commit, out string error)
    {
        error = string.Empty;
        if (!HotKeyGesture.TryParse(capture, out var captureGesture) ||
            !HotKeyGesture.TryParse(gif, out var gifGesture))
        {
            error = LocalizationService.T("请使用单独的功能键（F12 除外），或 Ctrl / Alt 组合键。");
            return false;
        }

        if (captureGesture == gifGesture)
        {
            error = LocalizationService.T("截图和视频录制不能使用相同的快捷键。");
            return false;
        }

        var targetGestures = new Dictionary<HotKeyGesture, HotKeyAction>
        {
            [captureGesture] = HotKeyAction.Capture,
            [gifGesture] = HotKeyAction.Gif
        };
        if (pin is not null)
        {
            if (!HotKeyGesture.TryParse(pin, out var pinGesture))
            {
                error = LocalizationService.T("请使用单独的功能键（F12 除外），或 Ctrl / Alt 组合键。");
                return false;
            }
            // TryAdd fails when the pin equals the capture or recording gesture.
            if (!targetGestures.TryAdd(pinGesture, HotKeyAction.Pin))
            {
                error = LocalizationService.T("截图、视频录制和贴图不能使用相同的快捷键。");
                return false;
            }
        }

        var newRegistrations = new Dictionary<HotKeyGesture, int>();
        try
        {
            // Gestures that are already registered keep their ids, so re-applying unchanged
            // shortcuts registers nothing new.
            foreach (var gesture in targetGestures.Keys)
            {
                if (_registrations.ContainsKey(gesture))
                    continue;

                var id = AllocateId();
                // Returning here runs the finally block, which unregisters every gesture
                // registered so far in this call.
                if (!_register(id, gesture.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key)))
                {
                    error = LocalizationService.F("快捷键 {0} 被占用或无法注册，请换一个快捷键。", gesture);
                    return false;
                }

                newRegistrations.Add(gesture, id);
            }

            // commit runs only after every registration succeeds; if it throws, the finally block
            // still rolls back the new ids and the previous state stays intact.
            commit();
            foreach (var registration in newRegistrations)
                _registrations.Add(registration.Key, registration.Value);
            // Clearing hands the new ids over to _registrations, so the finally block releases
            // none of them.
            newRegistrations.Clear();
            _actions = targetGestures.ToDictionary(pair => _registrations[pair.Key], pair => pair.Value);

            // Releases gestures from the old set that are not in the new one; ToArray avoids
            // changing the dictionary while enumerating it.
            foreach (var gesture in _registrations.Keys.Except(targetGestures.Keys).ToArray())
            {
                _unregister(_registrations[gesture]);
                _registrations.Remove(gesture);
            }

            return true;
        }
        finally
        {
            foreach (var id in newRegistrations.Values)
                _unregister(id);
        }
    }

    private int AllocateId()
    {
        // Ids advance from 0x5101 and wrap back to 0x5100 after 0xbfff, skipping any id still in
        // use.
        do
            if (++_nextId > 0xbfff)
                _nextId = 0x5100;
        while (_registrations.ContainsValue(_nextId));

        return _nextId;
    }

    /// <summary>
    /// Returns false for ids outside the active set; the gesture is found by a linear search of
    /// _registrations.
    /// </summary>
    internal bool TryResolve(int id, out HotKeyAction action, out HotKeyGesture gesture)
    {
        gesture = default;
        if (!_actions.TryGetValue(id, out action))
            return false;

        gesture = _registrations.First(pair => pair.Value == id).Key;
        return true;
    }

    public void Dispose()
    {
        foreach (var id in _registrations.Values)
            _unregister(id);
        _registrations.Clear();
        _actions.Clear();
    }
}
