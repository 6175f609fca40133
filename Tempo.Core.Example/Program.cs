using Tempo.Core;

// One export as the window runs it, for example "-- clip.mp4 fast.mp4 2" or "-- clip.mp4 slow.mp4 0.5 shift".
if (args.Length is < 3 or > 4) { Console.Error.WriteLine("Give a source, a destination, a speed, and optionally preserve or shift."); return 2; }
try
{
    var speed = Speed.Parse(args[2]);
    var media = new Media();
    var video = await media.ProbeAsync(args[0]);
    Console.WriteLine($"{video.DisplayWidth} × {video.DisplayHeight}  ·  {(video.Audio == null ? "No audio" : "Video + audio")}  ·  {(video.Picture.Codec == "hevc" ? "SDR HEVC" : "H.264")}");
    Console.WriteLine($"{video.Duration:0.#} s → {video.Duration / speed.Value:0.#} s");
    await media.ExportAsync(video, args[1], speed, args.ElementAtOrDefault(3) != "shift", false, new ConsoleProgress());
    Console.WriteLine("Saved and validated. Your source was preserved.");
    return 0;
}
catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or FormatException) { Console.Error.WriteLine(ex.Message); return 1; }

/// <summary>
/// Prints each report as it comes; Progress&lt;T&gt; would post them to the thread pool, where a
/// late 94% could follow the final message.
/// </summary>
sealed class ConsoleProgress : IProgress<double> { public void Report(double value) => Console.WriteLine($"Progress {value:P0}"); }
