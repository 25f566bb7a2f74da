/*
 * The actions a global shortcut can trigger; App.OnWindowMessage switches on them.
 */
namespace DranoRen.App.Services;

internal enum HotKeyAction { Capture, Gif, Pin }
