namespace DranoRen.App.Models;

/// <summary>
/// The overlay's tool RadioButtons carry these names as their Tag.
/// </summary>
public enum CaptureTool { Select, Rectangle, Arrow, Text, Mosaic, Eraser }

/// <summary>
/// The part of a crop or annotation being dragged. Start and End are an arrow's two ends.
/// </summary>
public enum CaptureHandle { None, Move, North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest, Start, End }
