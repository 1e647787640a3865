/*
 * Decodes images and archive entries with Magick.NET into frozen WPF bitmaps, applies simple
 * edits, extracts animation frames and writes exports. Initialize installs a restrictive policy
 * and resource limits for the whole process, and reads made before it runs do not have them. Read
 * gets the bytes through LibraryService, picks the decoder from the extension via FormatFor and
 * keeps only the first frame, oriented upright. Decode, Export and ExportBatch build on Read and
 * Apply, while Animation reads every frame itself. Export writes to a temporary file beside the
 * target and then moves it into place.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using ImageMagick;
using ImageMagick.Configuration;
using Luma.Models;

namespace Luma.Services;

public static class ImageService
{
    /// <summary>
    /// The lock and the flag together make repeated or concurrent Initialize calls configure
    /// Magick.NET only once.
    /// </summary>
    private static readonly object InitializationLock = new();
    private static bool initialized;

    public static void Initialize()
    {
        lock (InitializationLock)
        {
            if (initialized) { return; }
            var policy = ConfigurationFiles.Default;
            // The policy denies every delegate, the listed coders, '@'-prefixed path indirection,
            // and limits list length to 128.
            policy.Policy.Data = """
                <policymap>
                  <policy domain="delegate" rights="none" pattern="*" />
                  <policy domain="coder" rights="none" pattern="{HTTP,HTTPS,FTP,URL,MSL,TEXT,LABEL,CAPTION,EPHEMERAL,PDF,PS,EPS}" />
                  <policy domain="path" rights="none" pattern="@*" />
                  <policy domain="resource" name="list-length" value="128" />
                </policymap>
                """;
            // The first 12 hex characters of the policy text's SHA-256 go into the directory name,
            // so a different policy text gets its own configuration directory instead of reusing
            // files written for the old one.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(policy.Policy.Data))).Substring(0, 12);
            var data = Path.Combine(SettingsStore.DataDirectory, "magick-14.17.1-" + hash);
            Directory.CreateDirectory(data);
            MagickNET.Initialize(policy, data);
            // Memory is capped at 256 MiB, disk cache at 1 GiB, worker threads at 2 and image
            // width and height at 40,000 pixels each.
            ResourceLimits.Memory = 256UL * 1024 * 1024;
            ResourceLimits.Disk = 1024UL * 1024 * 1024;
            ResourceLimits.Thread = 2;
            ResourceLimits.Width = 40000;
            ResourceLimits.Height = 40000;
            initialized = true;
        }
    }

    // ---- 读取 -----------------------------------------------------------

    public static MagickImage Read(ImageItem item, CancellationToken ct = default)
    {
        // The decoder is chosen from the extension rather than detected from the bytes, and only
        // frame 0 is decoded; the caller owns and must dispose the returned image.
        var bytes = LibraryService.ReadBytes(item, ct);
        var format = FormatFor(item.Extension);
        var settings = new MagickReadSettings { Format = format, FrameIndex = 0, FrameCount = 1 };
        var image = new MagickImage(bytes, settings);
        // Applying the EXIF orientation here means every later width, height, crop and rotation
        // works on the upright image.
        image.AutoOrient();
        return image;
    }

    /// <summary>
    /// Expects the extension without its leading dot, because Enum.TryParse would not match ".jpg";
    /// aliases are mapped first, then any MagickFormat name is accepted case-insensitively, so
    /// "png" gives Png, and anything else throws NotSupportedException.
    /// </summary>
    public static MagickFormat FormatFor(string extension) => extension.ToUpperInvariant() switch
    {
        "JPG" or "JPE" or "JFIF" => MagickFormat.Jpeg,
        "TIF" => MagickFormat.Tiff,
        "SVG" or "SVGZ" => MagickFormat.Rsvg,
        "HIF" => MagickFormat.Heic,
        "3FR" => MagickFormat.ThreeFr,
        "TARGA" => MagickFormat.Tga,
        "JPF" => MagickFormat.Jp2,
        var value when Enum.TryParse(value, true, out MagickFormat parsed) && parsed is not MagickFormat.Unknown => parsed,
        _ => throw new NotSupportedException(extension + " 형식의 디코더를 사용할 수 없습니다."),
    };

    public static DecodedImage Decode(ImageItem item, EditSettings? edits = null, uint maxEdge = 5000, CancellationToken ct = default)
    {
        using var image = Read(item, ct);
        // Metadata is taken before the resize, so it reports the oriented source size rather than
        // the preview size.
        var exif = image.GetExifProfile();
        var metadata = new ImageMetadata(
            image.Width, image.Height, image.Format.ToString(), image.ColorSpace.ToString(), image.Depth,
            (Cv(ExifTag.Make, exif) + " " + Cv(ExifTag.Model, exif)).Trim(),
            Cv(ExifTag.DateTimeOriginal, exif),
            $"{Cv(ExifTag.ExposureTime, exif)} s · f/{Cv(ExifTag.FNumber, exif)} · ISO {Cv(ExifTag.ISOSpeedRatings, exif)}");
        if (maxEdge > 0)
        {
            // Greater limits this to a shrink that keeps the aspect ratio: 6000×4000 with maxEdge
            // 5000 becomes 5000×3333, while a 3000×2000 image is left alone; maxEdge 0 skips
            // resizing.
            image.Resize(new MagickGeometry(maxEdge, maxEdge) { Greater = true });
        }
        if (edits is not null)
        {
            Apply(image, edits);
        }
        // Cancellation is checked once here, after the costly decode and edits and before the
        // bitmap conversion.
        ct.ThrowIfCancellationRequested();
        return new DecodedImage(ToBitmap(image), metadata);
    }

    private static string Cv<T>(ExifTag<T> tag, IExifProfile? exif)
    {
        object? value = null;
        if (exif?.GetValue(tag) is { } exifValue)
        {
            value = exifValue.Value;
        }
        // A missing profile or tag gives "—", so the exposure line reads "— s · f/— · ISO —" when
        // nothing is recorded; array values such as ISO lists are joined with ", ".
        return value is Array array ? string.Join(", ", array.Cast<object>()) : value?.ToString() ?? "—";
    }

    // ---- 编辑 -----------------------------------------------------------

    public static void Apply(MagickImage image, EditSettings edits)
    {
        // Steps run in a fixed order, so crop, rotation and mirroring happen before tone changes,
        // and the crop uses the unrotated dimensions.
        if (edits.CenterCrop)
        {
            // Crops to a centred square of the shorter side: 4000×3000 becomes 3000×3000.
            var side = Math.Min(image.Width, image.Height);
            image.Crop(side, side, Gravity.Center);
            // Clears the page offset that Crop leaves behind so later operations and encoders see
            // the image at origin.
            image.ResetPage();
        }
        // Whole turns, including negative ones such as -360, are skipped because the remainder is
        // 0.
        if (edits.Rotation % 360 != 0)
        {
            image.Rotate(edits.Rotation);
        }
        if (edits.Flip)
        {
            // Flop mirrors left to right, not top to bottom.
            image.Flop();
        }
        if (edits.Brightness != 100 || edits.Saturation != 100)
        {
            // 100 means unchanged for brightness, saturation and hue, so only values away from 100
            // alter the image.
            image.Modulate(new Percentage(edits.Brightness), new Percentage(edits.Saturation), new Percentage(100));
        }
        if (edits.Contrast != 0)
        {
            image.BrightnessContrast(new Percentage(0), new Percentage(edits.Contrast));
        }
        if (edits.Grayscale)
        {
            image.Grayscale();
        }
    }

    // ---- 转为位图 -------------------------------------------------------

    public static BitmapSource ToBitmap(IMagickImage<byte> image)
    {
        // Encodes to BMP bytes so WPF's own decoder can build the BitmapImage from a stream.
        var bytes = image.ToByteArray(MagickFormat.Bmp);
        using var stream = new MemoryStream(bytes);
        var result = new BitmapImage();
        result.BeginInit();
        // OnLoad decodes fully inside EndInit, which lets the memory stream be disposed when this
        // method returns.
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.StreamSource = stream;
        result.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // built it.
        result.Freeze();
        return result;
    }

    public static List<AnimationFrame> Animation(ImageItem item, CancellationToken ct)
    {
        using var collection = new MagickImageCollection();
        // Reading up to 121 frames is enough to tell when an animation exceeds the 120-frame limit
        // without decoding all of it.
        collection.Read(LibraryService.ReadBytes(item, ct), new MagickReadSettings { Format = FormatFor(item.Extension), FrameCount = 121 });
        // A single frame means no animation and more than 120 is refused; both return an empty
        // list rather than throwing.
        if (collection.Count is < 2 or > 120)
        {
            return [];
        }
        // Composite the virtual canvas first so cropped GIF/APNG frames keep their position.
        var canvasWidth = collection.Max(f => Math.Max(f.Width, f.Page.Width));
        var canvasHeight = collection.Max(f => Math.Max(f.Height, f.Page.Height));
        var totalPixels = (long)canvasWidth * canvasHeight;
        // Coalescing needs about 4 bytes per canvas pixel per frame, capped at 128 MiB: 1000×1000
        // with 40 frames is 160,000,000 bytes, above 134,217,728, so it returns empty.
        if (totalPixels * 4 * collection.Count > 128L * 1024 * 1024)
        {
            return [];
        }
        // Coalesce turns each frame into a full canvas image with earlier frames composited
        // underneath.
        collection.Coalesce();
        var result = new List<AnimationFrame>();
        foreach (IMagickImage<byte> frame in collection)
        {
            ct.ThrowIfCancellationRequested();
            frame.Resize(new MagickGeometry(1600, 1600) { Greater = true });
            // The delay is in ticks, so milliseconds are delay × 1000 / ticks per second: 10 ticks
            // at 100 per second gives 100 ms, and a zero delay becomes the 20 ms floor; the Max(1,
            // …) avoids dividing by zero.
            result.Add(new(ToBitmap(frame), (int)Math.Max(20, frame.AnimationDelay * 1000 / Math.Max(1, frame.AnimationTicksPerSecond))));
        }
        return result;
    }

    // ---- 导出 -----------------------------------------------------------

    public static void Export(ImageItem item, string output, ExportOptions options, EditSettings? edits = null, CancellationToken ct = default)
    {
        // Only loose files can be the output target; full paths are compared case-insensitively so
        // "C:\a.JPG" and "c:\A.jpg" count as the same file.
        if (item.EntryKey is null && string.Equals(Path.GetFullPath(output), Path.GetFullPath(item.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("원본을 보호하기 위해 다른 이름으로 저장해 주세요.");
        }

        using var image = Read(item, ct);
        if (edits is not null)
        {
            Apply(image, edits);
        }
        if (options.MaxWidth > 0 || options.MaxHeight > 0)
        {
            // Edits run before this resize, so the size limits apply to the cropped and rotated
            // result.
            image.Resize(new MagickGeometry(options.MaxWidth, options.MaxHeight) { Greater = true });
        }
        image.Quality = (uint)Math.Clamp(options.Quality, 1, 100);
        if (options.StripMetadata)
        {
            image.Strip();
        }
        image.Format = FormatFor(options.Format);
        // JPEG has no alpha channel, so transparent areas are flattened onto white instead of
        // whatever colour the encoder would pick.
        if (image.Format == MagickFormat.Jpeg)
        {
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
        }

        ct.ThrowIfCancellationRequested();
        // The temporary file sits beside the output, and the final move does not overwrite, so an
        // existing file at output makes the export fail.
        var temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            image.Write(temporary);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, output, false);
        }
        finally
        {
            // A write failure or cancellation leaves the temporary file behind, and this removes
            // it; after a successful move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    // ---- 批量导出 --------------------------------------------------------

    public static BatchResult ExportBatch(IReadOnlyList<ImageItem> items, string directory, ExportOptions options,
        IProgress<string>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var errors = new List<string>();
        var succeeded = 0;
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // The counter is 1-based over processed items, so the third item of ten reports "3 /
            // 10 · name".
            progress?.Report($"{succeeded + errors.Count + 1} / {items.Count} · {item.Name}");
            try
            {
                var name = Path.GetFileNameWithoutExtension(item.Name);
                var destination = UniquePath(directory, name, options.Format.ToLowerInvariant());
                // Batch exports never apply edits; each item gets its own unique destination
                // inside the directory.
                Export(item, destination, options, null, ct);
                succeeded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                errors.Add(item.Name + ": " + exception.Message);
            }
        }
        return new BatchResult(succeeded, errors);
    }

    public static string UniquePath(string directory, string name, string extension)
    {
        // GetFileName drops any directory parts so the result stays inside the given directory,
        // and invalid characters become '_'.
        name = Path.GetFileName(name);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "image";
        }
        var destination = Path.Combine(directory, name + "." + extension);
        // Adds _1, _2 and so on until the name is free: with photo.png and photo_1.png present,
        // the result is photo_2.png.
        for (var suffix = 1; File.Exists(destination); suffix++)
        {
            destination = Path.Combine(directory, $"{name}_{suffix}.{extension}");
        }
        return destination;
    }
}
