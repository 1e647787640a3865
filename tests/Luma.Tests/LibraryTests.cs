/*
 * Tests LibraryService.Open for folders, single pictures and archives, and ReadBytes on archive
 * entries. Most fixtures are text files with picture extensions, so listing must go by file name
 * without decoding; only the shipped samples are decoded. The solid 7z and encrypted zip fixtures
 * are read from the Data folder beside the test binaries.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Luma.Models;
using Luma.Services;
using SharpCompress.Archives;

namespace Luma.Tests;

public class LibraryTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// The top level holds three picture names in mixed case plus a text file, and a nested picture
    /// in sub that must not be listed.
    /// </summary>
    static string PhotoFolder()
    {
        var folder = TestFiles.Folder();
        foreach (var name in new[] { "img10.jpg", "img2.JPG", "Img1.png", "notes.txt" }) File.WriteAllText(Path.Combine(folder, name), name);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "img3.jpg"), "nested");
        return folder;
    }

    [Fact]
    public void OpenFolderListsTopLevelPicturesInNaturalOrder()
    {
        var items = LibraryService.Open(PhotoFolder());
        // Natural order compares digit runs as numbers and ignores case, so 1, 2, 10. notes.txt
        // and sub/img3.jpg are left out, and folder items carry no EntryKey.
        Assert.Equal(["Img1.png", "img2.JPG", "img10.jpg"], items.Select(i => i.Name));
        Assert.All(items, i => Assert.Null(i.EntryKey));
    }

    [Fact]
    public void OpenPictureListsItsWholeFolder()
    {
        var folder = PhotoFolder();
        // Opening a picture lists all three pictures of its folder, not just itself; items[2] is
        // img10 by natural order.
        var items = LibraryService.Open(Path.Combine(folder, "img2.JPG"));
        Assert.Equal(3, items.Count);
        Assert.Equal(Path.Combine(folder, "img10.jpg"), items[2].FilePath);
    }

    [Theory]
    [InlineData("photos.cbz")]
    [InlineData("photos.tar")]
    public void OpenArchiveListsPictureEntriesAndReadsTheirBytes(string name)
    {
        var path = Path.Combine(TestFiles.Folder(), name);
        // Entry keys keep their folder prefix. readme.txt must be filtered out, and b9 must sort
        // before b10 even though it was written later.
        var entries = new[] { ("pics/b10.png", "ten"), ("readme.txt", "no"), ("pics/b9.png", "nine") };
        if (name.EndsWith(".tar"))
        {
            using var tar = new TarWriter(File.Create(path));
            foreach (var (key, text) in entries)
                tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, key) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        else
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (key, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(key).Open())) writer.Write(text);
        }
        var items = LibraryService.Open(path);
        // Every archive item carries the archive path as FilePath and is told apart by EntryKey.
        // ReadBytes returns each entry's content, and a key not in the archive throws
        // FileNotFoundException.
        Assert.Equal(["pics/b9.png", "pics/b10.png"], items.Select(i => i.EntryKey));
        Assert.All(items, i => Assert.Equal(path, i.FilePath));
        Assert.Equal(["nine", "ten"], items.Select(i => Encoding.UTF8.GetString(LibraryService.ReadBytes(i))));
        Assert.Throws<FileNotFoundException>(() => LibraryService.ReadBytes(new ImageItem { FilePath = path, EntryKey = "pics/gone.png" }));
    }

    [Fact]
    public void SolidArchiveReadsEntryInSequence()
    {
        var path = Data("solid.7z");
        // Confirms the fixture really is solid, whose entries share one compressed stream, before
        // checking that the middle entry still yields its own bytes.
        using (var archive = ArchiveFactory.Open(path)) Assert.True(archive.IsSolid);
        var items = LibraryService.Open(path);
        Assert.Equal(["1.png", "2.png", "3.png"], items.Select(i => i.EntryKey));
        Assert.Equal("two"u8.ToArray(), LibraryService.ReadBytes(items[1]));
    }

    [Fact]
    public void OpenRefusesMissingFolderAndEncryptedArchive()
    {
        // A picture path whose folder is missing throws DirectoryNotFoundException, and an
        // encrypted archive is refused with NotSupportedException.
        Assert.Throws<DirectoryNotFoundException>(() => LibraryService.Open(Path.Combine(TestFiles.Folder(), "gone", "a.jpg")));
        Assert.Throws<NotSupportedException>(() => LibraryService.Open(Data("encrypted.zip")));
    }

    [Fact]
    public void SamplePhotosShipWithTheBuild()
    {
        // Initialize must run before Read decodes. Exactly four sample pictures must be copied
        // beside the test binaries, and each must decode to a nonzero width.
        ImageService.Initialize();
        var items = LibraryService.Open(Path.Combine(AppContext.BaseDirectory, "Samples"));
        Assert.Equal(4, items.Count);
        Assert.All(items, item => { using var image = ImageService.Read(item); Assert.True(image.Width > 0); });
    }
}
