/*
 * Wraps the ffmpeg and ffprobe command-line tools to inspect a video and write a sped-up or
 * slowed-down copy. ProbeAsync runs ffprobe and rejects anything outside a narrow profile of
 * codecs, tracks and colour formats. It then builds a Video from the parsed streams plus a SHA-256
 * hash of the file. ExportAsync checks that hash again and encodes through the filter graph from
 * Filters into a temporary file beside the destination. It probes and fully decodes that file
 * before moving it into place, and every external call goes through Run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Tempo.Core;
public sealed partial class Media
{
    /// <summary>
    /// Both tool paths are resolved once in the constructor and reused for every call.
    /// </summary>
    private readonly string ffmpeg, ffprobe;
    public Media(string? toolsDirectory = null)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "media-tools");
        // An explicit directory wins, then a bundled "media-tools" folder next to the app.
        // Otherwise only the bare executable name is used and the process launcher must locate it.
        var root = toolsDirectory ?? (Directory.Exists(bundled) ? bundled : null);
        ffmpeg = root is null ? "ffmpeg.exe" : Path.Combine(root, "ffmpeg.exe");
        ffprobe = root is null ? "ffprobe.exe" : Path.Combine(root, "ffprobe.exe");
    }
    /// <summary>
    /// Returns an empty string for a missing key. A JSON number yields its raw text, so numeric
    /// fields can be parsed afterwards.
    /// </summary>
    private static string Text(JsonElement e, string key) => e.TryGetProperty(key, out var value) ? value.ToString() : "";
    /// <summary>
    /// Missing, unparsable or non-finite values all return the fallback, so an entry like "N/A"
    /// becomes 0 unless another default is given.
    /// </summary>
    private static double Number(JsonElement e, string key, double fallback = 0) => double.TryParse(Text(e, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : fallback;
    private static double Rate(string text)
    {
        var p = text.Split('/');
        // Parses ffprobe's "num/den" rates, e.g. "30000/1001" gives about 29.97. A zero
        // denominator or any other shape returns 0, which ProbeAsync then rejects as an invalid
        // frame rate.
        return p.Length == 2 && double.TryParse(p[0], CultureInfo.InvariantCulture, out var a) && double.TryParse(p[1], CultureInfo.InvariantCulture, out var b) && b != 0 ? a / b : 0;
    }
    public async Task<Video> ProbeAsync(string path, CancellationToken ct = default)
    {
        path = Path.GetFullPath(path);
        if (!new[] { ".mp4", ".mov", ".m4v" }.Contains(Path.GetExtension(path).ToLowerInvariant())) throw new InvalidOperationException("Choose an MP4, MOV or M4V video.");
        // Shares the file for reading only, so ffprobe and the hash can still read it while other
        // writers are blocked.
        await using var inputLock = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The protocol whitelist limits ffprobe to plain file and pipe inputs.
        var json = await Run(ffprobe, ["-v", "error", "-protocol_whitelist", "file,pipe", "-show_streams", "-show_format", "-of", "json", path], ct);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // ffprobe reports the MP4/QuickTime family as a comma-separated format_name list, and a
        // "mov" entry must be among them.
        var format = root.GetProperty("format"); if (!Text(format, "format_name").Split(',').Contains("mov")) throw new InvalidOperationException("This file is not a readable MP4/MOV/M4V container.");
        var duration = Number(format, "duration"); if (duration <= 0) throw new InvalidOperationException("This video has no readable duration.");
        var streams = root.GetProperty("streams").EnumerateArray().ToArray();
        // "encv" and "enca" are the sample entry types for encrypted ISO media tracks. The whole
        // stream JSON is also text-searched for encryption data.
        if (streams.Any(s => Text(s, "codec_tag_string") is "encv" or "enca" || s.ToString().Contains("Encryption", StringComparison.OrdinalIgnoreCase)) || HasProtection(path)) throw new InvalidOperationException("Protected videos cannot be edited.");
        if (streams.Any(s => Text(s, "codec_type") == "subtitle")) throw new InvalidOperationException("Subtitles and captions cannot be retimed safely in this version.");
        // Requires exactly one video stream and at most one audio stream.
        if (streams.Count(s => Text(s, "codec_type") == "video") != 1 || streams.Count(s => Text(s, "codec_type") == "audio") > 1) throw new InvalidOperationException("Choose one video track and zero or one audio track. Multitrack files are not supported.");
        // Any other stream type, such as data or timecode, is refused.
        if (streams.Any(s => Text(s, "codec_type") is not ("video" or "audio"))) throw new InvalidOperationException("This video contains extra data/timecode tracks that are not supported.");
        var v = streams.Single(s => Text(s, "codec_type") == "video");
        var codec = Text(v, "codec_name"); if (codec is not ("h264" or "hevc")) throw new InvalidOperationException("Only H.264 and SDR HEVC video are verified. This codec is not supported.");
        // Only 8-bit 4:2:0 SDR is accepted. PQ/HLG transfer, BT.2020 colour, and Dolby Vision or
        // mastering-display side data are all rejected.
        if (Text(v, "pix_fmt") != "yuv420p" || Text(v, "color_transfer") is "smpte2084" or "arib-std-b67" || Text(v, "color_primaries") == "bt2020" || Text(v, "color_space") is "bt2020nc" or "bt2020c" || v.ToString().Contains("DOVI", StringComparison.OrdinalIgnoreCase) || v.ToString().Contains("Mastering display", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("HDR, Dolby Vision, alpha and non-8-bit 4:2:0 video are not verified and cannot be edited here.");
        if (v.TryGetProperty("disposition", out var d) && Number(d, "attached_pic") != 0) throw new InvalidOperationException("An attached picture is not a video.");
        if (v.TryGetProperty("closed_captions", out _) && Number(v, "closed_captions") != 0) throw new InvalidOperationException("Embedded captions are not supported.");
        // Only a negative container start is kept. For example, -0.04 shifts every track start
        // forward by 0.04 s, while a positive start is ignored and track starts keep their
        // absolute values.
        var origin = Math.Min(0, Number(format, "start_time"));
        var picture = ParseTrack(v, ref duration, ref origin);
        if (picture.Width <= 0 || picture.Height <= 0 || !double.IsFinite(picture.Fps) || picture.Fps <= 0 || picture.Fps > 240) throw new InvalidOperationException("This video's dimensions or frame rate are not supported.");
        var audios = streams.Where(s => Text(s, "codec_type") == "audio").ToArray();
        var audio = audios.Length == 0 ? null : ParseTrack(audios[0], ref duration, ref origin);
        if (audio is not null && ((audio.Codec is not ("aac" or "alac" or "mp3" or "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le")) || audio.SampleRate <= 0)) throw new InvalidOperationException("This audio codec is not supported.");
        // Widens duration to the latest track end. For example, a format duration of 10.0 with a
        // video start of 0.5 and length 9.8 becomes 10.3.
        duration = Math.Max(duration, Math.Max(picture.Start + picture.Duration, audio is null ? 0 : audio.Start + audio.Duration));
        // The hash is computed while the read lock is still held. ExportAsync compares against it
        // later.
        return new Video(path, duration, picture, audio, await Hash(path, ct));
    }
    /// <summary>
    /// Uses up to twelve decimals and invariant culture, with no exponent, so filter text never
    /// depends on locale.
    /// </summary>
    private static string Format(double number) => number.ToString("0.############", CultureInfo.InvariantCulture);
    public static string Filters(Video video, Speed speed, bool preservePitch)
    {
        var r = speed.Value;
        // Video timestamps are rebased to zero, divided by the speed, and then offset by the
        // scaled original start. For example, speed 2 with a start of 0.5 s gives a 0.25 s offset;
        // /TB converts seconds to timebase ticks.
        string filter = $"[0:{video.Picture.Index}]setpts=(PTS-STARTPTS)/{Format(r)}+{Format(video.Picture.Start / r)}/TB[v]";
        if (video.Audio is { } audio)
        {
            var actions = new List<string> { "asetpts=PTS-STARTPTS" };
            // Each atempo stage stays within 0.5–2 and the stages multiply to the speed. For
            // example, 0.3 becomes atempo=0.5,atempo=0.6 and 5 becomes
            // atempo=2,atempo=2,atempo=1.25. Without pitch preservation, asetrate replays at a
            // scaled sample rate and aresample restores the original rate, so pitch shifts with
            // speed.
            if (preservePitch) { double remaining = r; while (remaining < 0.5) { actions.Add("atempo=0.5"); remaining /= 0.5; } while (remaining > 2) { actions.Add("atempo=2"); remaining /= 2; } actions.Add("atempo=" + Format(remaining)); }
            else actions.Add($"asetrate={Format(audio.SampleRate * r)},aresample={audio.SampleRate}");
            // Audio is rebased again after the tempo change and offset by its scaled start,
            // keeping the original gap to the video.
            actions.Add("asetpts=PTS-STARTPTS+" + Format(audio.Start / r) + "/TB");
            filter += $";[0:{audio.Index}]{string.Join(',', actions)}[a]";
        }
        return filter;
    }
    public async Task ExportAsync(Video video, string destination, Speed speed, bool preservePitch, bool replace, IProgress<double>? progress = null, CancellationToken ct = default, bool preview = false)
    {
        new Speed(speed.Value);
        destination = Path.GetFullPath(destination);
        var extension = Path.GetExtension(destination).ToLowerInvariant();
        if (extension is not (".mp4" or ".mov")) throw new InvalidOperationException("Save as MP4 or MOV.");
        // Compares full paths case-insensitively, so the source can never be the output.
        if (string.Equals(video.Path, destination, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The source is preserved. Choose a different output filename.");
        await using var inputLock = new FileStream(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Any change to the source since ProbeAsync hashed it aborts the export before encoding.
        if (video.SourceHash != await Hash(video.Path, ct)) throw new IOException("The source changed after opening. Open it again before exporting.");
        bool existing = File.Exists(destination);
        if (existing && !replace) throw new IOException("A file already exists. Confirm replacement or choose a different name.");
        // Kept so that just before replacement the code can detect whether someone else changed
        // the destination.
        var originalDestination = existing ? await Hash(destination, ct) : null;
        // Putting the temporary file in the destination's directory keeps the later Move/Replace
        // on one volume. Keeping the extension lets ffmpeg choose the matching container.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".video-tempo-" + Guid.NewGuid().ToString("N") + extension);
        // CreateNew reserves the name and fails if the name already exists. The empty file is
        // closed at once, and ffmpeg overwrites it because of -y.
        using (new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        try
        {
            // Previews always use libx264, even for HEVC sources.
            string encoder = video.Picture.Codec == "hevc" && !preview ? "libx265" : "libx264";
            var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-protocol_whitelist", "file,pipe", "-i", video.Path, "-filter_complex", Filters(video, speed, preservePitch), "-map", "[v]" };
            if (video.Audio is not null) arguments.AddRange(["-map", "[a]", "-c:a", "aac", "-aac_coder", "fast", "-b:a", "192k"]);
            arguments.AddRange(["-c:v", encoder, "-preset", "fast", "-crf", "18", "-pix_fmt", "yuv420p", "-threads", "2"]);
            if (encoder == "libx265") arguments.AddRange(["-tag:v", "hvc1", "-x265-params", "pools=2:frame-threads=2:log-level=error"]);
            // Passthrough keeps the filter's timestamps, and setts divides each packet duration by
            // the speed. Metadata is stripped and the rotate tag cleared. -progress writes
            // key=value lines to stdout, which go to the line callback.
            arguments.AddRange(["-fps_mode", "passthrough", "-enc_time_base:v", "filter", "-bsf:v", "setts=pts=PTS:dts=DTS:duration=DURATION/" + Format(speed.Value), "-map_metadata", "-1", "-metadata:s:v:0", "rotate=0", "-movflags", "+faststart", "-progress", "pipe:1", temporary]);
            // Progress is output time divided by the expected output length, capped at 0.94 until
            // validation finishes. For example, a 60 s source at speed 2 expects 30 s, so
            // out_time_us=15000000 reports 0.5.
            await Run(ffmpeg, arguments, ct, line => { if (line.StartsWith("out_time_us=") && double.TryParse(line[12..], CultureInfo.InvariantCulture, out var us)) progress?.Report(Math.Clamp(us / 1_000_000 / (video.Duration / speed.Value), 0, .94)); });
            progress?.Report(.95);
            // The output must pass the same probe rules as a source.
            var produced = await ProbeAsync(temporary, ct);
            // The tolerance is at least 0.15 s or two output frame intervals. For example, 30 fps
            // at speed 0.25 gives 2/7.5 ≈ 0.267 s.
            double timingTolerance = Math.Max(.15, 2.0 / (video.Picture.Fps * speed.Value));
            if (Math.Abs(produced.Duration - video.Duration / speed.Value) > timingTolerance || (produced.Audio is null) != (video.Audio is null) || produced.DisplayWidth != video.DisplayWidth || produced.DisplayHeight != video.DisplayHeight || Math.Abs(produced.Picture.Start - video.Picture.Start / speed.Value) > .04 || Math.Abs(produced.Picture.Duration - video.Picture.Duration / speed.Value) > timingTolerance || produced.Picture.Codec != (encoder == "libx265" ? "hevc" : "h264")) throw new InvalidOperationException("The export did not pass duration, track, codec or orientation validation. Existing files were preserved.");
            if (video.Audio is { } sourceAudio && produced.Audio is { } producedAudio && Math.Abs(producedAudio.Start - sourceAudio.Start / speed.Value) > .12) throw new InvalidOperationException("The export did not preserve the audio timeline offset. Existing files were preserved.");
            // Decodes every frame to the null muxer. -xerror turns any decode error into a nonzero
            // exit, which Run throws on. The audio map is optional.
            await Run(ffmpeg, ["-v", "error", "-xerror", "-nostdin", "-protocol_whitelist", "file,pipe", "-i", temporary, "-map", "0:v:0", "-map", "0:a:0?", "-f", "null", "-"], ct);
            ct.ThrowIfCancellationRequested();
            if (existing)
            {
                var currentDestination = File.Exists(destination) ? await Hash(destination, ct) : null;
                // A deleted or altered destination gives a different hash than the one taken
                // before encoding, and the export stops.
                if (currentDestination != originalDestination) throw new IOException("The destination changed during export. Choose a new name or confirm again.");
                // Replaces the destination in place with no backup file.
                ct.ThrowIfCancellationRequested(); File.Replace(temporary, destination, null);
            }
            else
            {
                // Overwrite is false, so a file that appeared meanwhile makes the move throw
                // instead of being lost.
                ct.ThrowIfCancellationRequested(); File.Move(temporary, destination, false);
            }
            progress?.Report(1);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Returns the SHA-256 digest as an uppercase hex string, which is what ProbeAsync and
    /// ExportAsync compare.
    /// </summary>
    public static async Task<string> Hash(string path, CancellationToken ct = default) { using var stream = File.OpenRead(path); return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)); }
    private static async Task<string> Run(string executable, IEnumerable<string> arguments, CancellationToken ct, Action<string>? onLine = null)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        // ArgumentList passes each argument separately, so paths with spaces need no manual
        // quoting.
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        // A missing executable surfaces as a Win32Exception from Start.
        try { process.Start(); } catch (Win32Exception) { throw new InvalidOperationException("FFmpeg/ffprobe are missing. Use the complete Windows test package or install the documented tools."); }
        // Cancellation kills the whole process tree. The InvalidOperationException is swallowed in
        // case the process has already gone.
        using var registration = ct.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        // stderr is drained concurrently so a full error pipe cannot stall the stdout loop.
        var errors = process.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        // With a callback, lines go only to the callback and the returned string is empty.
        while (await process.StandardOutput.ReadLineAsync() is { } line) { if (onLine is null) output.AppendLine(line); else onLine(line); }
        // The wait ignores the token so a killed process is reaped before the cancellation check.
        await process.WaitForExitAsync(CancellationToken.None);
        var error = await errors;
        // Cancellation is reported in preference to the nonzero exit a kill causes.
        ct.ThrowIfCancellationRequested();
        // The error text is cut to its first 1500 characters.
        if (process.ExitCode != 0) throw new InvalidOperationException("This media could not be read or processed (possibly damaged or protected). " + error[..Math.Min(error.Length, 1500)]);
        return output.ToString();
    }
    private static Track ParseTrack(JsonElement s, ref double duration, ref double origin)
    {
        int rotation = 0;
        if (s.TryGetProperty("side_data_list", out var sideData))
        foreach (var side in sideData.EnumerateArray())
        {
            // The angle must be within 0.01 of a multiple of 90. The remainder keeps its sign, so
            // 450 becomes 90 but -90 stays -90.
            if (side.TryGetProperty("rotation", out _)) { var value = Number(side, "rotation"); if (Math.Abs(value - Math.Round(value / 90) * 90) > .01) throw new InvalidOperationException("Only right-angle video orientation is verified."); rotation = ((int)Math.Round(value)) % 360; }
            if (Text(side, "side_data_type") == "Stereo 3D") throw new InvalidOperationException("Spatial/stereoscopic video is not supported.");
        }
        // Start is measured from origin and clamped at zero, e.g. 0 with origin -0.04 gives 0.04.
        // A missing track duration falls back to the container duration.
        return new Track((int)Number(s, "index"), Text(s, "codec_name"), Math.Max(0, Number(s, "start_time") - origin), Number(s, "duration", duration),
            (int)Number(s, "width"), (int)Number(s, "height"), Rate(Text(s, "r_frame_rate")), (int)Number(s, "sample_rate"), rotation);
    }
}
