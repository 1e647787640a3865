/*
 * Exercises ImageService export on small solid-color pictures made by TestFiles. It covers format
 * and rotation changes, center crop and downscaling, refusal to overwrite the source, batch
 * behavior on unreadable input and name clashes, and mapping format names to MagickFormat.
 */
using ImageMagick;
using Luma.Models;
using Luma.Services;

namespace Luma.Tests;

public class ImageTests
{
    [Fact]
    public void SaveEditedCopyWritesChosenFormatAndNoTemporary()
    {
        var folder = TestFiles.Folder();
        var item = TestFiles.Picture(folder, "photo.png");
        var output = Path.Combine(folder, "photo_edited.jpg");
        // The 40×20 PNG rotated 90 degrees must come out as a 20×40 JPEG; limits of 0 leave the
        // size unchanged, and the folder listing shows no temporary file left beside the output.
        ImageService.Export(item, output, new ExportOptions("JPG", 0, 0, 90, true), new EditSettings(Rotation: 90, Grayscale: true));
        using var saved = new MagickImage(output);
        Assert.Equal((MagickFormat.Jpeg, 20u, 40u), (saved.Format, saved.Width, saved.Height));
        Assert.Equal(["photo.png", "photo_edited.jpg"], Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// The source is 40×20. A center crop gives a 20×20 square on the short side. A max width of 10
    /// scales it to 10×5. A max height of 100 is above 20, so nothing is enlarged and it stays
    /// 40×20.
    /// </summary>
    [Theory]
    [InlineData(true, 0u, 0u, 20u, 20u)]
    [InlineData(false, 10u, 0u, 10u, 5u)]
    [InlineData(false, 0u, 100u, 40u, 20u)]
    public void ExportCropsAndShrinksKeepingTheRatio(bool crop, uint maxWidth, uint maxHeight, uint width, uint height)
    {
        var folder = TestFiles.Folder();
        var output = Path.Combine(folder, "out.png");
        ImageService.Export(TestFiles.Picture(folder, "in.png"), output, new ExportOptions("PNG", maxWidth, maxHeight, 100, false), new EditSettings(CenterCrop: crop));
        using var saved = new MagickImage(output);
        Assert.Equal((width, height), (saved.Width, saved.Height));
    }

    [Fact]
    public void ExportRefusesToWriteOverItsSource()
    {
        var item = TestFiles.Picture(TestFiles.Folder(), "photo.png");
        var before = File.ReadAllBytes(item.FilePath);
        // Exporting onto the source path must throw IOException, and the byte comparison shows the
        // source file was not changed.
        Assert.Throws<IOException>(() => ImageService.Export(item, item.FilePath, new ExportOptions("PNG", 0, 0, 90, false)));
        Assert.Equal(before, File.ReadAllBytes(item.FilePath));
    }

    [Fact]
    public void BatchGoesOnPastAnUnreadablePictureAndKeepsTakenNames()
    {
        var folder = TestFiles.Folder();
        var broken = Path.Combine(folder, "broken.png");
        File.WriteAllText(broken, "not a picture");
        var output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        // The existing good.webp forces the converted picture to good_1.webp. The broken file's
        // error starts with its file name and a colon, and the batch still counts one success.
        File.WriteAllText(Path.Combine(output, "good.webp"), "taken");
        var items = new[] { TestFiles.Picture(folder, "good.png"), new ImageItem { FilePath = broken } };
        var result = ImageService.ExportBatch(items, output, new ExportOptions("WEBP", 0, 0, 80, false), null, CancellationToken.None);
        Assert.Equal((1, 1), (result.Succeeded, result.Errors.Count));
        Assert.StartsWith("broken.png: ", result.Errors[0]);
        using var saved = new MagickImage(Path.Combine(output, "good_1.webp"));
        Assert.Equal(MagickFormat.WebP, saved.Format);
    }

    [Fact]
    public void FormatForMapsNamesAndRefusesUnknown()
    {
        // jfif is accepted as a JPEG name, and an unknown name throws NotSupportedException.
        Assert.Equal(MagickFormat.Jpeg, ImageService.FormatFor("jfif"));
        Assert.Equal(MagickFormat.Png, ImageService.FormatFor("png"));
        Assert.Throws<NotSupportedException>(() => ImageService.FormatFor("nope"));
    }
}
