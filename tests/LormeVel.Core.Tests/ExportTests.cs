/*
 * Checks writing pages of a source PDF into new files: a chosen page list, one file per page, and
 * a copy with one page turned. PageSelectionParser turns text into one-based page numbers for
 * PdfExportService.Export, and ExportAll numbers its single-page outputs. PdfPageRotation.SaveCopy
 * takes a zero-based page index and a signed quarter turn. Every refused call must leave the
 * folder as it was, which the Files listing checks.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace LormeVel.Core.Tests;

public class ExportTests
{
    /// <summary>
    /// Lists the file and folder names in the test folder, sorted so that the assertions do not
    /// depend on enumeration order.
    /// </summary>
    static string[] Files(TestFolder folder) =>
        [.. Directory.GetFileSystemEntries(folder.Path).Select(p => Path.GetFileName(p)).Order()];

    [Fact]
    public void Export_WritesTheSelectedPagesInTheGivenOrder()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200, 300);

        // " 3, 1-2" parses to pages 3, 1, 2, so the widths come out as 300, 100, 200.
        var output = new PdfExportService().Export(source, folder.File("b.pdf"), PageSelectionParser.Parse(" 3, 1-2", 3));

        Assert.Equal([300, 100, 200], TestFolder.Widths(output));
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("3-1")]   // descending
    [InlineData("0")]
    [InlineData("4")]     // past the last page
    [InlineData("1-3,2")] // overlap
    [InlineData("+1")]
    [InlineData("1 2")]
    [InlineData("1,,2")]
    [InlineData("1-2-3")]
    public void Parse_RefusesBadSelections(string text) =>
        Assert.Throws<ArgumentException>(() => PageSelectionParser.Parse(text, 3));

    [Fact]
    public void Export_RefusesUnsafeTargetsAndMissingPages()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200);
        var export = new PdfExportService();

        // The source differs only in case, which still counts as the same file.
        Assert.Throws<IOException>(() => export.Export(source, folder.File("A.pdf"), [1]));
        Assert.Throws<ArgumentException>(() => export.Export(source, folder.File("b.txt"), [1]));
        // Page 3 does not exist in a two-page source.
        Assert.Throws<InvalidDataException>(() => export.Export(source, folder.File("b.pdf"), [3]));
        Assert.Equal(["a.pdf"], Files(folder));
    }

    [Theory]
    [InlineData(3, "teil01.pdf", "teil03.pdf")]
    [InlineData(100, "teil001.pdf", "teil100.pdf")]
    public void ExportAll_WritesNumberedSinglePages(int count, string first, string last)
    {
        using var folder = new TestFolder();
        // Page n is 10n wide, so each output file can be matched to its source page.
        var widths = Enumerable.Range(1, count).Select(n => n * 10.0).ToArray();

        var paths = new PdfExportService().ExportAll(folder.Pdf("a.pdf", widths), folder.File("teil.pdf"), count);

        // The numbers have at least two digits and widen to the digits of the count: 3 pages give
        // 01 to 03, and 100 pages give 001 to 100.
        Assert.Equal([first, last], new[] { paths[0], paths[^1] }.Select(Path.GetFileName));
        Assert.Equal(widths, paths.Select(p => TestFolder.Widths(p).Single()));
        // The temporary folder is gone.
        Assert.Equal(count + 1, Files(folder).Length);
    }

    [Fact]
    public void ExportAll_WritesNothingOnNameClashOrChangedPageCount()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200, 300);
        folder.Pdf("teil02.pdf", 50);
        var export = new PdfExportService();

        // The clash with the existing teil02.pdf refuses the whole export, and no other part is
        // left behind.
        Assert.Throws<IOException>(() => export.ExportAll(source, folder.File("teil.pdf"), 3));
        // A count of 2 for the three-page source is refused as well, even though no name clashes.
        Assert.Throws<IOException>(() => export.ExportAll(source, folder.File("neu.pdf"), 2));
        Assert.Equal(["a.pdf", "teil02.pdf"], Files(folder));
    }

    static int[] Rotations(string path)
    {
        // Import mode is enough to read the /Rotate value of each page.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return [.. document.Pages.Cast<PdfPage>().Select(p => p.Rotate)];
    }

    [Fact]
    public void Rotate_WritesTheNormalisedTurnIntoACopy()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200);

        // A turn of -90 is stored as 270, and turning that copy by +90 brings it back to 0.
        PdfPageRotation.SaveCopy(source, folder.File("b.pdf"), 0, -90);
        PdfPageRotation.SaveCopy(folder.File("b.pdf"), folder.File("c.pdf"), 0, 90);

        Assert.Equal([0, 0], Rotations(source));
        Assert.Equal([270, 0], Rotations(folder.File("b.pdf")));
        Assert.Equal([0, 0], Rotations(folder.File("c.pdf")));
    }

    [Fact]
    public void Rotate_RefusesBadDeltaPageOrExistingTarget()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200);

        // Only a quarter turn either way is accepted, so 180 is refused; page index 2 of a
        // two-page file is refused too.
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRotation.SaveCopy(source, folder.File("b.pdf"), 0, 180));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRotation.SaveCopy(source, folder.File("b.pdf"), 2, 90));
        Assert.Throws<IOException>(() => PdfPageRotation.SaveCopy(source, source, 0, 90));
        Assert.Equal(["a.pdf"], Files(folder));
    }
}
