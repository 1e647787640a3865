/*
 * Makes temporary folders and solid-color pictures for the tests; the default 40×20 size is what
 * other tests' expected dimensions derive from.
 */
using ImageMagick;
using Luma.Models;
using Luma.Services;

namespace Luma.Tests;

static class TestFiles
{
    public static string Folder()
    {
        // Initializing here means every test that takes a folder has ImageMagick set up before it
        // writes a picture.
        ImageService.Initialize();
        return Directory.CreateTempSubdirectory("luma-test-").FullName;
    }

    public static ImageItem Picture(string folder, string name, uint width = 40, uint height = 20)
    {
        var path = Path.Combine(folder, name);
        // ImageMagick picks the file format from the name's extension; Size records the written
        // byte count.
        using (var image = new MagickImage(MagickColors.SteelBlue, width, height)) image.Write(path);
        return new ImageItem { FilePath = path, Size = new FileInfo(path).Length };
    }
}
