namespace DranoRen.App.Services;

/// <summary>
/// X and Y are fractions of the recorded area; a null Label draws nothing.
/// </summary>
internal readonly record struct RecordingPointerHint(float X, float Y, string? Label, float Opacity, bool Held);
