/*
 * Names the two phases a GIF recording reports: Recording and Encoding.
 */
namespace DranoRen.App.Models;

public enum GifRecordingPhase { Recording, Encoding }
