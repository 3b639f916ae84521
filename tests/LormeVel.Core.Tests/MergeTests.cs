/*
 * Checks that PdfMergeService.Merge appends all pages of each source in the given order and
 * reports the page count and the output path.
 */
namespace LormeVel.Core.Tests;

public class MergeTests
{
    [Fact]
    public void Merge_AppendsEveryPageOfEachSourceInOrder()
    {
        using var folder = new TestFolder();
        var first = folder.Pdf("a.pdf", 200, 210);
        var second = folder.Pdf("b.pdf", 300, 310, 320);

        var result = new PdfMergeService().Merge([first, second], folder.File("merged.pdf"));

        Assert.Equal(5, result.PageCount);
        Assert.Equal([200, 210, 300, 310, 320], TestFolder.Widths(result.OutputPath));
    }
}
