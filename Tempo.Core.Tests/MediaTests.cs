/*
 * Builds small test clips with the ffmpeg executable copied into the test output and checks
 * Media.ProbeAsync and Media.ExportAsync against them. Clips.Get makes each named clip once per
 * run and caches its path, and some clips are derived from others, so Get calls itself through
 * Make. Every clip and export destination lands in one temp folder. ProbeTests cover the metadata
 * read, rotation, the source hash and refusals, and ExportTests cover retimed durations, codec
 * choice, overwrite confirmation and cleanup after cancellation.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Tempo.Core.Tests;

/// <summary>
/// Clips are made once per run with the FFmpeg stand-in beside the tests, e.g. "av" is a 3 s,
/// 160×120, 30 fps H.264 picture with a 44.1 kHz AAC tone.
/// </summary>
static class Clips
{
    /// <summary>
    /// Created once when the type initializes. The cancellation test lists this folder to find
    /// leftovers.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory("video-tempo-tests-").FullName;
    /// <summary>
    /// Guarded by a lock because tests in different classes may call Get at the same time.
    /// </summary>
    static readonly Dictionary<string, string> Made = [];
    /// <summary>
    /// Each array is one lavfi input, so spreading Tone twice in two-audio gives inputs 0, 1 and 2,
    /// which are then all mapped.
    /// </summary>
    static readonly string[] Picture = ["-f", "lavfi", "-i", "testsrc=size=160x120:rate=30:duration=3"], Tone = ["-f", "lavfi", "-i", "sine=duration=3"];
    static readonly string[] H264 = ["-c:v", "libx264", "-pix_fmt", "yuv420p"];

    public static string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>
    /// The lock is reentrant, so a derived clip such as rotated can call Get("av") from inside Make
    /// on the same thread without deadlocking.
    /// </summary>
    public static string Get(string name) { lock (Made) { if (!Made.TryGetValue(name, out var path)) Made[name] = path = Make(name); return path; } }

    static string Make(string name) => name switch
    {
        "av" => Ffmpeg("av.mp4", [.. Picture, .. Tone, .. H264, "-c:a", "aac"]),
        "hevc" => Ffmpeg("hevc.mp4", [.. Picture, "-c:v", "libx265", "-pix_fmt", "yuv420p", "-tag:v", "hvc1", "-x265-params", "log-level=error"]),
        "rotated" => Ffmpeg("rotated.mp4", ["-display_rotation", "90", "-i", Get("av"), "-c", "copy"]),
        "two-audio" => Ffmpeg("two-audio.mp4", [.. Picture, .. Tone, .. Tone, "-map", "0", "-map", "1", "-map", "2", .. H264, "-c:a", "aac"]),
        "yuv444" => Ffmpeg("yuv444.mp4", [.. Picture, "-c:v", "libx264", "-pix_fmt", "yuv444p"]),
        "cenc" => Ffmpeg("cenc.mp4", ["-i", Get("av"), "-c", "copy", "-encryption_scheme", "cenc-aes-ctr", "-encryption_key", "76a6c65c5ea762046bd749a2e632ccbb", "-encryption_kid", "a7e61c373e219033c21091fa607bf3b8"]),
        // Renamed to avc1/mp4a with senc hidden, only the sinf inside each sample entry still tells.
        "sinf" => Rename(Get("cenc"), Path("sinf.mp4")),
        _ => throw new ArgumentException(name)
    };

    /// <summary>
    /// Latin1 maps each byte to one char and back unchanged, and each four-letter name is replaced
    /// by another four letters, so every box size stays valid.
    /// </summary>
    static string Rename(string source, string path)
    {
        File.WriteAllText(path, File.ReadAllText(source, Encoding.Latin1).Replace("encv", "avc1").Replace("enca", "mp4a").Replace("senc", "free"), Encoding.Latin1);
        return path;
    }

    /// <summary>
    /// Adds quiet, no-stdin and overwrite flags ahead of the arguments and puts the output path
    /// last. A nonzero exit throws with ffmpeg's own error text.
    /// </summary>
    static string Ffmpeg(string file, string[] arguments)
    {
        var start = new ProcessStartInfo(System.IO.Path.Combine(AppContext.BaseDirectory, "media-tools", "ffmpeg.exe"), ["-v", "error", "-nostdin", "-y", .. arguments, Path(file)]) { RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Reading stderr to the end before waiting keeps a full pipe from stalling the process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? Path(file) : throw new InvalidOperationException(error);
    }
}

/// <summary>Reports at once on the caller's thread, unlike Progress&lt;T&gt;.</summary>
sealed class Callback(Action<double> action) : IProgress<double> { public void Report(double value) => action(value); }

public class ProbeTests
{
    readonly Media media = new();

    [Fact]
    public async Task ReadsAnH264AndAacClip()
    {
        var video = await media.ProbeAsync(Clips.Get("av"));
        // 3 s at 30 fps with a 44.1 kHz tone. The tuple makes a single assertion that shows every
        // field on failure.
        Assert.Equal((160, 120, "h264", 30.0, "aac", 44100), (video.DisplayWidth, video.DisplayHeight, video.Picture.Codec, video.Picture.Fps, video.Audio.Codec, video.Audio.SampleRate));
        Assert.InRange(video.Duration, 2.9, 3.1);
        // The hash must be the uppercase hex SHA-256 of the whole file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(video.Path))), video.SourceHash);
    }

    [Fact]
    public async Task SwapsTheDisplaySizeForARightAngle()
    {
        // The rotated clip copies av's 160×120 streams and adds a 90° display rotation, so width
        // and height swap.
        var video = await media.ProbeAsync(Clips.Get("rotated"));
        Assert.Equal((120, 160), (video.DisplayWidth, video.DisplayHeight));
    }

    [Theory]
    [InlineData("mkv", "Choose an MP4, MOV or M4V video.")]
    [InlineData("two-audio", "Choose one video track and zero or one audio track. Multitrack files are not supported.")]
    [InlineData("yuv444", "HDR, Dolby Vision, alpha and non-8-bit 4:2:0 video are not verified and cannot be edited here.")]
    [InlineData("cenc", "Protected videos cannot be edited.")]
    [InlineData("sinf", "Protected videos cannot be edited.")]
    public async Task RefusesSourcesItCannotRetime(string clip, string message)
    {
        // For mkv an MP4 is copied under an .mkv name, so only the name differs from a valid
        // source.
        var path = clip == "mkv" ? Clips.Path("renamed.mkv") : Clips.Get(clip);
        if (clip == "mkv") File.Copy(Clips.Get("av"), path, true);
        // Messages are compared exactly, so rewording them in Media breaks these cases.
        Assert.Equal(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => media.ProbeAsync(path))).Message);
    }
}

public class ExportTests
{
    readonly Media media = new();

    [Fact]
    public async Task ExportsARetimedValidatedCopy()
    {
        var source = await media.ProbeAsync(Clips.Get("av"));
        var destination = Clips.Path("fast.mp4");
        double last = 0;
        // True keeps the pitch and false means overwriting was not confirmed. The callback keeps
        // only the latest progress value.
        await media.ExportAsync(source, destination, new Speed(2), true, false, new Callback(value => last = value));
        var produced = await media.ProbeAsync(destination);
        // 3 s at 2× is 1.5 s, give or take 0.15 s.
        Assert.InRange(produced.Duration, 1.35, 1.65);
        Assert.Equal(("h264", 1.0), (produced.Picture.Codec, last));
        Assert.NotNull(produced.Audio);
        // An unchanged hash shows the export left the source untouched.
        Assert.Equal(source.SourceHash, await Media.Hash(source.Path));
    }

    [Theory, InlineData(false, "hevc"), InlineData(true, "h264")]
    public async Task KeepsHevcExceptInThePreview(bool preview, string codec)
    {
        var destination = Clips.Path($"hevc-{preview}.mp4");
        // The preview flag alone decides whether an HEVC source comes out as HEVC or H.264.
        await media.ExportAsync(await media.ProbeAsync(Clips.Get("hevc")), destination, new Speed(0.5), false, false, preview: preview);
        Assert.Equal(codec, (await media.ProbeAsync(destination)).Picture.Codec);
    }

    [Fact]
    public async Task ReplacesAnExistingFileOnlyWhenConfirmed()
    {
        var source = await media.ProbeAsync(Clips.Get("av"));
        var destination = Clips.Path("existing.mp4");
        File.WriteAllText(destination, "kept");
        // Without confirmation the export must throw IOException and leave the existing contents
        // intact.
        await Assert.ThrowsAsync<IOException>(() => media.ExportAsync(source, destination, new Speed(1.5), true, false));
        Assert.Equal("kept", File.ReadAllText(destination));
        await media.ExportAsync(source, destination, new Speed(1.5), true, true);
        // 3 s at 1.5× is 2 s.
        Assert.InRange((await media.ProbeAsync(destination)).Duration, 1.85, 2.15);
    }

    [Fact]
    public async Task RefusesTheSourceAsDestination()
    {
        var source = await media.ProbeAsync(Clips.Get("av"));
        // Refused even though overwriting is confirmed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => media.ExportAsync(source, source.Path, new Speed(2), true, true));
    }

    [Fact]
    public async Task CancellingLeavesNoFileBehind()
    {
        var source = await media.ProbeAsync(Clips.Get("av"));
        var destination = Clips.Path("cancelled.mp4");
        using var cancel = new CancellationTokenSource();
        // The first progress report cancels the token, so the export stops partway through.
        // ThrowsAny also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => media.ExportAsync(source, destination, new Speed(2), true, false, new Callback(_ => cancel.Cancel()), cancel.Token));
        // Neither the destination nor a .video-tempo- work file may remain in the folder.
        Assert.Empty(Directory.EnumerateFiles(Clips.Path(""), "*cancelled*").Concat(Directory.EnumerateFiles(Clips.Path(""), ".video-tempo-*")));
    }
}
