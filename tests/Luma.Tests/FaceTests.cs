/*
 * Checks the value of FaceService.Cosine and its -1 result for vectors of different length, empty
 * vectors or a zero vector. Also checks that searching with a fresh service reports one error per
 * picture instead of throwing.
 */
using Luma.Models;
using Luma.Services;

namespace Luma.Tests;

public class FaceTests
{
    /// <summary>
    /// For [1,0] and [1,1], the dot product 1 divided by 1·√2 gives about 0.7071; results are
    /// compared to 4 decimal places.
    /// </summary>
    [Theory]
    [InlineData(new float[] { 1, 0 }, new float[] { 1, 1 }, 0.7071)]
    [InlineData(new float[] { 1, 0 }, new float[] { 1, 0, 0 }, -1)]
    [InlineData(new float[0], new float[0], -1)]
    [InlineData(new float[] { 0, 0 }, new float[] { 1, 1 }, -1)]
    public void CosineRules(float[] a, float[] b, double expected) => Assert.Equal(expected, FaceService.Cosine(a, b), 4);

    [Fact]
    public void SearchBeforeModelsLoadReportsEachPictureAsError()
    {
        using var faces = new FaceService();
        var items = new[] { new ImageItem { FilePath = "/photos/a.jpg" }, new ImageItem { FilePath = "/photos/b.jpg" } };
        // Uses a threshold of 0.363 and no progress reporter; both pictures must land in Errors
        // and none in Matches.
        var result = faces.Search(new FaceFeature([], [1, 0]), items, 0.363, null, CancellationToken.None);
        Assert.Empty(result.Matches);
        Assert.Equal(2, result.Errors.Count);
    }
}
