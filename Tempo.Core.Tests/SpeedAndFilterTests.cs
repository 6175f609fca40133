/*
 * Checks that Speed accepts values from 0.25 to 4 inclusive, parses comma decimals and x or ×
 * suffixes, and labels with ×. It then compares the exact filter-graph text Media.Filters builds
 * for a Video made in memory, covering atempo chains, resampling, start offsets and silence.
 */
using System.Globalization;

namespace Tempo.Core.Tests;

public class SpeedTests
{
    [Fact]
    public void KeepsSpeedsFromQuarterToFourTimes()
    {
        Assert.Throws<ArgumentException>(() => new Speed(0.24));
        Assert.Throws<ArgumentException>(() => new Speed(4.01));
        Assert.Equal(0.25, new Speed(0.25).Value);
        Assert.Equal(4, new Speed(4).Value);
    }

    [Theory, InlineData("1,5", 1.5), InlineData(" 2x", 2), InlineData("2×", 2)]
    public void ReadsTheWrittenForms(string text, double expected) => Assert.Equal(expected, Speed.Parse(text).Value);

    [Fact]
    public void LabelsWithTheMultiplierSign()
    {
        // Fixes the decimal separator as a dot for the running thread.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0.75×", new Speed(0.75).Label);
    }
}

public class FilterTests
{
    /// <summary>
    /// Builds a 4 s Video with no file behind it. The picture is track 0 and the 44.1 kHz audio is
    /// track 1.
    /// </summary>
    static Video Clip(double pictureStart = 0, double audioStart = 0, bool audio = true) => new("clip.mp4", 4,
        new Track(0, "h264", pictureStart, 4, 160, 120, 30, 0, 0), audio ? new Track(1, "aac", audioStart, 4, 0, 0, 0, 44100, 0) : null!, "");

    /// <summary>
    /// The stages multiply to the speed: 0.5×0.5 gives 0.25, and 2×1.5 gives 3.
    /// </summary>
    [Theory, InlineData(0.25, "atempo=0.5,atempo=0.5,asetpts"), InlineData(3, "atempo=2,atempo=1.5,asetpts"), InlineData(1.5, "STARTPTS,atempo=1.5,asetpts")]
    public void ChainsAtempoWhenThePitchIsKept(double speed, string chain) => Assert.Contains(chain, Media.Filters(Clip(), new Speed(speed), true));

    [Fact]
    public void ResamplesWhenThePitchFollowsTheSpeed()
    {
        var graph = Media.Filters(Clip(), new Speed(2), false);
        // 44100×2 gives 88200, so the audio plays twice as fast and is then resampled back to
        // 44100.
        Assert.Contains("asetrate=88200,aresample=44100", graph);
        Assert.DoesNotContain("atempo", graph);
    }

    [Fact]
    public void DividesStartOffsetsByTheSpeed() =>
        Assert.Equal("[0:0]setpts=(PTS-STARTPTS)/2+0.25/TB[v];[0:1]asetpts=PTS-STARTPTS,atempo=2,asetpts=PTS-STARTPTS+0.5/TB[a]", Media.Filters(Clip(0.5, 1), new Speed(2), true));

    [Fact]
    public void LeavesOutAudioForASilentVideo() => Assert.Equal("[0:0]setpts=(PTS-STARTPTS)/1.5+0/TB[v]", Media.Filters(Clip(audio: false), new Speed(1.5), true));
}
