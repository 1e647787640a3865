/*
 * Turns a list of images into an MP4 slideshow using an external ffmpeg executable. FindFfmpeg
 * resolves the executable path. ExportAsync renders every item to a fixed-size JPEG in a fresh
 * temporary folder, then runs ffmpeg over that numbered sequence and reports its progress. The
 * finished video is moved into place only after a successful exit. The finally block removes the
 * temporary folder and any partial output on success, failure or cancellation.
 */
using System.IO;
using ImageMagick;

namespace Luma.Services;

public static class VideoService
{
    /// <summary>
    /// Checks the configured path first, then tools\ffmpeg.exe beside the application, then each
    /// PATH directory with surrounding quotes stripped, returning null when none exists.
    /// </summary>
    public static string? FindFfmpeg(string? configured = null)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
        if (File.Exists(bundled)) return bundled;
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(p => Path.Combine(p.Trim('"'), "ffmpeg.exe")).FirstOrDefault(File.Exists);
    }

    public static async Task ExportAsync(IReadOnlyList<Models.ImageItem> items, string output, string ffmpeg,
        int seconds, int width, int height, IProgress<string>? progress, CancellationToken ct)
    {
        if (items.Count == 0) throw new ArgumentException("동영상에 넣을 사진을 선택해 주세요.");
        // Validation happens before any work, and an existing output file is refused rather than
        // overwritten.
        if (File.Exists(output)) throw new IOException("같은 이름의 파일이 있습니다. 다른 이름을 선택해 주세요.");
        // Each photo's display time is kept within 1 to 30 seconds, so 45 becomes 30 and 0 becomes
        // 1.
        seconds = Math.Clamp(seconds, 1, 30);
        var temp = Path.Combine(Path.GetTempPath(), "Luma-video-" + Guid.NewGuid().ToString("N"));
        // ffmpeg writes to a uniquely named sibling file, so the requested output only appears
        // once the final move succeeds.
        var temporaryOutput = output + "." + Guid.NewGuid().ToString("N") + ".mp4";
        Directory.CreateDirectory(temp);
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"동영상 사진 준비 {i + 1} / {items.Count}");
                using var image = ImageService.Read(items[i], ct);
                // The resized image can be smaller than the target on one side, so Extent pads it
                // to exactly width×height, centred on a dark background. Removing alpha keeps
                // transparency out of the JPEG.
                image.Resize((uint)width, (uint)height);
                image.BackgroundColor = new MagickColor("#101211");
                image.Extent((uint)width, (uint)height, Gravity.Center);
                image.Alpha(AlphaOption.Remove);
                image.Quality = 95;
                // Six-digit zero-padded names match the frame-%06d.jpg input pattern given to
                // ffmpeg.
                image.Write(Path.Combine(temp, $"frame-{i:D6}.jpg"));
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo(ffmpeg)
            {
                UseShellExecute = false,
                CreateNoWindow  = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            // An input rate of 1/seconds shows each frame for that many seconds, and the output is
            // resampled to 30 fps. -t caps the length at count×seconds, e.g. 4 photos at 5 s gives
            // 20 s. -progress pipe:1 sends key=value lines to standard output.
            foreach (var argument in new[] {
                "-hide_banner", "-nostdin", "-y", "-framerate", $"1/{seconds}",
                "-i", Path.Combine(temp, "frame-%06d.jpg"), "-c:v", "libx264",
                "-preset", "fast", "-crf", "20", "-pix_fmt", "yuv420p",
                "-r", "30", "-t",
                (items.Count * seconds).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-movflags", "+faststart", "-progress", "pipe:1", temporaryOutput })
                startInfo.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(startInfo)
                                ?? throw new IOException("FFmpeg를 실행할 수 없습니다.");
            // Cancellation kills the whole process tree, and the exception is ignored if the
            // process state no longer allows killing.
            using var registration = ct.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
            });
            // Both redirected streams are read concurrently so ffmpeg cannot stall on a full pipe.
            var error = process.StandardError.ReadToEndAsync();
            var progressTask = Task.Run(async () =>
            {
                // Lines look like out_time=HH:MM:SS.fraction, and the fraction after the first dot
                // is dropped from the report.
                while (await process.StandardOutput.ReadLineAsync() is { } line)
                    if (line.StartsWith("out_time=", StringComparison.Ordinal))
                        progress?.Report("동영상 인코딩 · " + line[9..].Split('.')[0]);
            });
            try { await process.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); await process.WaitForExitAsync(CancellationToken.None); await progressTask; await error; throw; }
            await progressTask; var errorText = await error;
            if (process.ExitCode != 0)
                throw new IOException("동영상 생성 실패: " + errorText[Math.Max(0, errorText.Length - 700)..]);
            // A cancellation that arrives after a successful exit still prevents publishing the
            // video.
            ct.ThrowIfCancellationRequested();
            File.Move(temporaryOutput, output);
        }
        finally
        {
            if (File.Exists(temporaryOutput)) File.Delete(temporaryOutput);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }
}
