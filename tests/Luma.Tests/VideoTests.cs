/*
 * Runs VideoService.ExportAsync against real ffmpeg and checks the result with ffprobe, so both
 * tools must be on the PATH. Also covers the three refusals and checks that no stray files are
 * left in the folder.
 */
using System.Diagnostics;
using System.Globalization;
using Luma.Services;

namespace Luma.Tests;

public class VideoTests
{
    [Fact]
    public async Task SlideshowVideoLastsCountTimesSeconds()
    {
        var folder = TestFiles.Folder();
        var items = new[] { TestFiles.Picture(folder, "a.png"), TestFiles.Picture(folder, "b.png", 20, 40) };
        var output = Path.Combine(folder, "show.mp4");
        // Two pictures at 2 seconds each should give about 4 seconds; the second picture is
        // portrait 20×40, yet the video must still be 320×240.
        await VideoService.ExportAsync(items, output, "ffmpeg", 2, 320, 240, null, CancellationToken.None);
        // With csv=p=0, ffprobe prints the stream's width,height line first and the format
        // duration second, which is the order the asserts index.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration:stream=width,height", "-of", "csv=p=0", output]) { RedirectStandardOutput = true })!;
        var lines = (await probe.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("320,240", lines[0]);
        // Parsed with the invariant culture because ffprobe writes a dot decimal; 3.9 to 4.1
        // allows for encoder rounding.
        Assert.InRange(double.Parse(lines[1], CultureInfo.InvariantCulture), 3.9, 4.1);
        Assert.Equal(["a.png", "b.png", "show.mp4"], Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task ExportRefusesNoPicturesAnExistingOutputAndAFailedEncoder()
    {
        var folder = TestFiles.Folder();
        var items = new[] { TestFiles.Picture(folder, "a.png") };
        var taken = Path.Combine(folder, "taken.mp4");
        File.WriteAllText(taken, "");
        var output = Path.Combine(folder, "out.mp4");
        // No pictures gives ArgumentException; an existing output path gives IOException.
        await Assert.ThrowsAsync<ArgumentException>(() => VideoService.ExportAsync([], output, "ffmpeg", 1, 320, 240, null, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => VideoService.ExportAsync(items, taken, "ffmpeg", 1, 320, 240, null, CancellationToken.None));
        // Passing false as the encoder runs a program that exits with failure, which must surface
        // as IOException. The listing then shows no out.mp4 or temporary file remains, and
        // taken.mp4 still exists.
        await Assert.ThrowsAsync<IOException>(() => VideoService.ExportAsync(items, output, "false", 1, 320, 240, null, CancellationToken.None));
        Assert.Equal(["a.png", "taken.mp4"], Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
