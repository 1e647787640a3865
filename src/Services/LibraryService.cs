/*
 * Builds the list of viewable images from a folder or an archive and supplies the raw bytes of one
 * item for ImageService to decode. Open either walks the archive's entries or the top level of a
 * folder, filters them by extension, stops at MaxItems and sorts the result in natural order.
 * ReadBytes opens the file or archive again on every call and finds the entry by key, scanning
 * sequentially for solid archives. Every read goes through ReadBounded, which enforces
 * MaxEntryBytes while copying.
 */
using System.IO;
using System.Runtime.InteropServices;
using Luma.Models;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Luma.Services;

public static class LibraryService
{
    /// <summary>
    /// Image extensions are stored without a dot, while archive extensions include it; IsImage
    /// trims the dot and IsArchive does not.
    /// </summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg","jpeg","jpe","jfif","png","apng","gif","bmp","dib","webp","avif","heic","heif","hif","svg","svgz",
        "tif","tiff","psd","psb","ico","cur","tga","targa","dds","hdr","exr","jp2","j2k","jpf","jpx","jpc","jpm",
        "jxr","wdp","hdp","pcx","pcd","pct","pict","pic","ppm","pgm","pbm","pnm","pam","pfm","xbm","xpm","mng",
        "jng","qoi","farbfeld","fits","fit","fts","dpx","cin","miff","sun","ras","sgi","rgb","rgba","bw","rle",
        "wbmp","wpg","cut","vicar","vda","vst","icb","otb","art","3fr","arw","bay","cap","cr2","cr3","crw","dcr",
        "dcs","dng","drf","eip","erf","fff","gpr","iiq","k25","kdc","mdc","mef","mos","mrw","nef","nrw","obm",
        "orf","pef","ptx","pxn","r3d","raf","raw","rw2","rwl","rwz","sr2","srf","srw","x3f",
    };

    public static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".cbz", ".cbr", ".cb7", ".tar",
    };

    /// <summary>
    /// The Windows shell's logical comparison orders digit runs by numeric value, so "img2" sorts
    /// before "img10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string first, string second);

    /// <summary>
    /// Per-entry limit of 256 MiB on read bytes, and a cap of 20,000 items per opened location.
    /// </summary>
    public const long MaxEntryBytes = 256L * 1024 * 1024;
    public const int MaxItems = 20_000;

    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path).TrimStart('.'));

    public static bool IsArchive(string path) => ArchiveExtensions.Contains(Path.GetExtension(path));

    // ---- 打开文件或目录 -------------------------------------------------

    public static List<ImageItem> Open(string path, CancellationToken ct = default)
    {
        var list = new List<ImageItem>();
        // An existing file with an archive extension is opened as an archive; any other path is
        // treated as a folder or a file whose folder is listed.
        if (File.Exists(path) && IsArchive(path))
        {
            using var archive = ArchiveFactory.Open(path);
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (entry.IsDirectory || entry.Key is null || !IsImage(entry.Key)) { continue; }
                // Only image entries reach this check, so one encrypted image fails the whole open
                // while encrypted non-image entries are ignored.
                if (entry.IsEncrypted)
                {
                    throw new NotSupportedException("암호화된 압축 파일은 지원하지 않습니다.");
                }
                list.Add(new ImageItem
                {
                    FilePath = path,
                    EntryKey = entry.Key,
                    Size = entry.Size,
                    Modified = entry.LastModifiedTime ?? File.GetLastWriteTime(path),
                });
                // The cap is applied before sorting, so with more than MaxItems images the kept
                // ones depend on enumeration order.
                if (list.Count >= MaxItems) { break; }
            }
        }
        else
        {
            var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            if (directory is null || !Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException("폴더를 찾을 수 없습니다.");
            }
            // Lists only the folder's top level; subfolders are not searched.
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                ct.ThrowIfCancellationRequested();
                if (IsImage(file))
                {
                    var info = new FileInfo(file);
                    list.Add(new ImageItem { FilePath = info.FullName, Size = info.Length, Modified = info.LastWriteTime });
                    if (list.Count >= MaxItems) { break; }
                }
            }
        }
        // Archive items sort by their key and keep the folder structure inside the archive in the
        // order.
        list.Sort((a, b) => NaturalCompare(a.EntryKey ?? a.Name, b.EntryKey ?? b.Name));
        return list;
    }

    // ---- 读取图像数据 ---------------------------------------------------

    public static byte[] ReadBytes(ImageItem item, CancellationToken ct = default)
    {
        if (item.EntryKey is null)
        {
            using var file = File.OpenRead(item.FilePath);
            return ReadBounded(file, ct);
        }
        using var archive = ArchiveFactory.Open(item.FilePath);
        // Solid archives cannot open an entry directly, so the reader decompresses entries in
        // order until the key matches.
        if (archive.IsSolid)
        {
            using var reader = archive.ExtractAllEntries();
            // Cancelling the token also aborts the reader, and the registration is removed when
            // this method exits.
            using var registration = ct.Register(reader.Cancel);
            while (reader.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                if (reader.Entry.Key != item.EntryKey) { continue; }
                // The declared size is checked before decompressing; ReadBounded still counts
                // bytes in case the declared size is wrong.
                if (reader.Entry.Size > MaxEntryBytes)
                {
                    throw new IOException("개별 이미지 크기는 256 MB 이하만 지원합니다.");
                }
                using var stream = reader.OpenEntryStream();
                return ReadBounded(stream, ct);
            }
            throw new FileNotFoundException("압축 파일에서 이미지를 찾을 수 없습니다.");
        }
        // Uses the first entry whose key matches exactly, and throws FileNotFoundException when
        // none does.
        var entry = archive.Entries.FirstOrDefault(e => e.Key == item.EntryKey) ?? throw new FileNotFoundException("압축 파일에서 이미지를 찾을 수 없습니다.");
        if (entry.Size > MaxEntryBytes)
        {
            throw new IOException("개별 이미지 크기는 256 MB 이하만 지원합니다.");
        }
        using var entryStream = entry.OpenEntryStream()!;
        return ReadBounded(entryStream, ct);
    }

    private static byte[] ReadBounded(Stream stream, CancellationToken ct)
    {
        // Seekable streams are rejected up front; others are counted while copying in 80 KiB
        // chunks.
        if (stream.CanSeek && stream.Length > MaxEntryBytes)
        {
            throw new IOException("개별 이미지 크기는 256 MB 이하만 지원합니다.");
        }
        using var output = new MemoryStream();
        var buffer = new byte[1024 * 80];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Throws before a chunk would push the total past 256 MiB, so the buffer never holds
            // more than the limit.
            if (output.Length + read > MaxEntryBytes)
            {
                throw new IOException("이미지의 압축 해제 크기가 256 MB를 초과합니다.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    public static int NaturalCompare(string first, string second) => StrCmpLogicalW(first, second);
}
