/*
 * Models for a browsable image list and for image editing and export. An ImageItem is a file path,
 * optionally paired with an entry key. It derives display strings from those values. It raises
 * change notifications for its thumbnail, favorite flag and error. The records are immutable
 * bundles of edit settings, metadata, decoded bitmaps, animation frames, export options and batch
 * results.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Luma.Models;

public sealed class ImageItem : INotifyPropertyChanged
{
    public required string FilePath { get; init; }
    public string? EntryKey { get; init; }
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    /// <summary>
    /// Joining with "|" keeps entries inside one file distinct, e.g. "set.bin" with entry "x.png"
    /// gives "set.bin|x.png", while a plain file's id is just its path.
    /// </summary>
    public string Id => EntryKey is null ? FilePath : FilePath + "|" + EntryKey;
    /// <summary>
    /// Uses the entry key's file name when there is one, otherwise the file path's, so Extension
    /// follows the same choice.
    /// </summary>
    public string Name => Path.GetFileName(EntryKey ?? FilePath);
    public string Extension => Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
    public string Location => EntryKey is null ? FilePath : FilePath + " › " + EntryKey;
    /// <summary>
    /// Sizes from 1,048,576 bytes up show as MB, smaller ones as KB, with at most one decimal:
    /// 1,572,864 bytes gives "1.5 MB" and 1,536 bytes gives "1.5 KB".
    /// </summary>
    public string SizeLabel => Size >= 1_048_576
        ? $"{Size / 1_048_576.0:0.#} MB"
        : $"{Size / 1024.0:0.#} KB";
    private BitmapSource? thumbnail;
    /// <summary>
    /// Only these three setters notify, and they do so even when the value is unchanged.
    /// </summary>
    public BitmapSource? Thumbnail { get => thumbnail; set { thumbnail = value; Changed(); } }
    private bool favorite;
    public bool Favorite { get => favorite; set { favorite = value; Changed(); } }
    private string? error;
    public string? Error { get => error; set { error = value; Changed(); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling setter's property name.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}

public sealed record EditSettings(int Rotation = 0, bool Flip = false, double Brightness = 100,
                                  double Contrast = 0, double Saturation = 100, bool Grayscale = false,
                                  bool CenterCrop = false);
public sealed record ImageMetadata(uint Width, uint Height, string Format, string ColorSpace,
                                   uint Depth, string? Camera, string? TakenAt, string? Exposure);
public sealed record DecodedImage(BitmapSource Bitmap, ImageMetadata Metadata);
public sealed record AnimationFrame(BitmapSource Bitmap, int DelayMs);
public sealed record ExportOptions(string Format, uint MaxWidth, uint MaxHeight, int Quality, bool StripMetadata);
public sealed record BatchResult(int Succeeded, IReadOnlyList<string> Errors);
