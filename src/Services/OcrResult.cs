namespace DranoRen.App.Services;

/// <summary>Plain text plus line order and per-line boxes from the OCR engine.</summary>
public sealed record OcrResult(
    string Text,
    IReadOnlyList<OcrLine> Lines,
    string EngineName,
    TimeSpan Elapsed);

/// <summary>One recognized line with its confidence and bounds.</summary>
public sealed record OcrLine(
    string Text,
    float Confidence,
    int X,
    int Y,
    int Width,
    int Height);
