/*
 * Holds a validated playback speed and probed video metadata, with the display size derived from
 * the picture track's rotation.
 */
using System.Globalization;

namespace Tempo.Core;

public readonly record struct Speed
{
    public Speed(double value)
    {
        if (!double.IsFinite(value) || value < 0.25 || value > 4)
            throw new ArgumentException("Choose a speed between 0.25 and 4.");
        Value = value;
    }

    public double Value { get; }
    /// <summary>
    /// Strips a trailing × or x and reads a comma as a decimal point, so "1,5x" parses as 1.5
    /// before the constructor's range check.
    /// </summary>
    public static Speed Parse(string text) => new(double.Parse(text.Trim().TrimEnd('×', 'x').Replace(',', '.'), CultureInfo.InvariantCulture));
    public string Label => Value.ToString("0.##", CultureInfo.CurrentCulture) + "×";
}

public sealed record Track(int Index, string Codec, double Start, double Duration, int Width, int Height, double Fps, int SampleRate, int Rotation);
public sealed record Video(string Path, double Duration, Track Picture, Track Audio, string SourceHash)
{
    /// <summary>
    /// Quarter turns such as 90 or -270 swap the sides, so 1920×1080 rotated 90 displays 1080 wide.
    /// </summary>
    public int DisplayWidth => Math.Abs(Picture.Rotation) % 180 == 90 ? Picture.Height : Picture.Width;
    public int DisplayHeight => Math.Abs(Picture.Rotation) % 180 == 90 ? Picture.Width : Picture.Height;
}
