/*
 * Checks two guards and the signature helpers. PdfFormGuard.Check refuses documents with
 * interactive content, and StaticPageCount counts the pages of a form file. SignaturePath reads a
 * signature stored either as base64 stroke bytes or as a base64 image with a png: prefix. It
 * refuses malformed strokes and images of bad size. SignatureGeometry derives the signature's
 * aspect ratio, fits a box of that ratio and sizes it from a dragged pointer.
 */
using System.Buffers.Binary;
using PdfSharp.Pdf;

namespace LormeVel.Core.Tests;

public class GuardAndSignatureTests
{
    [Theory]
    [InlineData("", false)]          // an /AcroForm with an empty /Fields array passes
    [InlineData("no fields", true)]  // one without /Fields does not
    [InlineData("/SigFlags", true)]
    [InlineData("/XFA", true)]
    [InlineData("/Perms", true)]
    [InlineData("/Widget", true)]    // a widget without any /AcroForm
    public void Check_RefusesInteractiveContent(string entry, bool interactive)
    {
        // Each row builds a one-page document in memory with a single entry of interest, so only
        // that entry decides the result.
        using var document = new PdfDocument();
        var page = document.AddPage();
        var catalog = document.Internals.Catalog.Elements;
        var form = new PdfDictionary(document);
        if (entry != "no fields") form.Elements["/Fields"] = new PdfArray(document);
        if (entry is "/SigFlags" or "/XFA") form.Elements.SetInteger(entry, 1);
        if (entry == "/Perms") catalog["/Perms"] = new PdfDictionary(document);
        if (entry != "/Widget") catalog["/AcroForm"] = form;
        else
        {
            var widget = new PdfDictionary(document);
            widget.Elements.SetName("/Subtype", "/Widget");
            page.Elements["/Annots"] = new PdfArray(document, widget);
        }

        // Record.Exception catches the throw, so that both outcomes can be compared within one
        // row.
        var error = Record.Exception(() => PdfFormGuard.Check(document));

        Assert.Equal(interactive, error is PdfInteractiveFormException);
        // A document that passes must not throw any other exception either.
        Assert.True(interactive || error is null);
    }

    [Fact]
    public void StaticPageCount_IsZeroForPlainPdfsAndEveryPageOfAForm()
    {
        using var folder = new TestFolder();

        Assert.Equal(0, PdfFormGuard.StaticPageCount(folder.Pdf("a.pdf", 100, 200)));
        // A plain PDF counts 0, and each page of the form file written by the helper is counted.
        Assert.Equal(2, PdfFormGuard.StaticPageCount(folder.Form("f.pdf", new PdfMarkup(0, MarkupKind.FormCheck, .1, .1, .2, .2, "Ok"))));
    }

    static string Strokes(params byte[] bytes) => Convert.ToBase64String(bytes);

    /// <summary>PNG signature and IHDR chunk; the checks read no further.</summary>
    static string Png(int width, int height)
    {
        // The 33 bytes hold the 8-byte signature, the IHDR length and type, 13 data bytes and a
        // 4-byte CRC that is left zero.
        var bytes = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        // Width and height are the first two big-endian IHDR fields, at offsets 16 and 20.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), height);
        return "png:" + Convert.ToBase64String(bytes);
    }

    [Fact]
    public void Decode_SplitsStrokesAndDropsSinglePoints()
    {
        // The expected points pair byte 254 with 1 and byte 127 with .5. Each 255, 255 pair ends a
        // stroke, and the lone point 9, 9 is dropped.
        var strokes = SignaturePath.Decode(Strokes(0, 254, 127, 127, 255, 255, 9, 9, 255, 255, 254, 0, 0, 254));

        (double, double)[][] expected = [[(0, 1), (.5, .5)], [(1, 0), (0, 1)]];
        Assert.Equal(expected, strokes.Select(s => s.Select(p => (Math.Round(p.X, 3), Math.Round(p.Y, 3))).ToArray()));
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 1, 2, 3 })]       // odd byte count
    [InlineData(new byte[] { 1, 1, 255, 2 })]  // 255 outside an end pair
    [InlineData(new byte[] { 1, 1, 255, 255 })] // no stroke with two points
    public void Validate_RefusesBadStrokes(byte[] bytes) =>
        Assert.Throws<InvalidDataException>(() => SignaturePath.Validate(Strokes(bytes)));

    [Theory]
    [InlineData(0, 5)]
    [InlineData(5, 0)]
    [InlineData(2049, 1)]
    [InlineData(1, 2049)]
    [InlineData(1415, 1415)] // over 2,000,000 pixels
    public void Validate_RefusesPngOfBadSize(int width, int height) =>
        Assert.Throws<InvalidDataException>(() => SignaturePath.Validate(Png(width, height)));

    [Fact]
    public void PngBytes_RefusesOtherData()
    {
        // The same data without its png: prefix is refused.
        Assert.Throws<InvalidDataException>(() => SignaturePath.PngBytes(Png(4, 4)[4..]));
        Assert.Throws<InvalidDataException>(() => SignaturePath.PngBytes("png:" + Convert.ToBase64String(new byte[33])));
    }

    [Fact]
    public void Aspect_ReadsThePngHeaderAndIsThreeForStrokes()
    {
        // The aspect is width over height: 100 / 400.
        Assert.Equal(.25, SignatureGeometry.Aspect(Png(100, 400)));
        Assert.Equal(3, SignatureGeometry.Aspect(Strokes(0, 0, 9, 9)));
    }

    /// <summary>
    /// In the first row, the height 50 allows a width of 150 at aspect 3, centred at 10 + (300 −
    /// 150) / 2 = 85. In the second row, the width 30 gives a height of 10, placed at 20 + (100 −
    /// 10) / 2 = 65.
    /// </summary>
    [Theory]
    [InlineData(10, 20, 300, 50, 85, 20, 150, 50)] // too wide: centred horizontally
    [InlineData(10, 20, 30, 100, 10, 65, 30, 10)]  // too tall: centred vertically
    public void Fit_CentresTheLargestBoxOfTheAspect(double x, double y, double w, double h, double ex, double ey, double ew, double eh) =>
        Assert.Equal((ex, ey, ew, eh), SignatureGeometry.Fit(x, y, w, h, 3));

    /// <summary>
    /// The arguments are the anchor, the direction signs, the pointer, a 600 × 400 page, the aspect
    /// and optional guides. Projecting the pointer (90, 30) onto the diagonal (3, 1) gives (270 +
    /// 30) / 10 = 30 heights, which is a width of 90. From x 500 only 100 remain, and from y 390
    /// only a height of 10, which times 3 is 30. At aspect 1 the guides 13 and 7 both lie 3 away
    /// from width 10, and Y wins.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, 90, 30, 3, null, null, 90)]     // the pointer projected onto the diagonal
    [InlineData(600, 400, -1, 510, 370, 3, null, null, 90)] // growing to the left and up
    [InlineData(500, 0, 1, 900, 30, 3, null, null, 100)]  // capped by the page width
    [InlineData(0, 390, 1, 90, 420, 3, null, null, 30)]   // capped by the height left times aspect
    [InlineData(0, 0, 1, 0, 0, 3, null, null, 3)]         // at least the aspect
    [InlineData(0, 0, 1, 90, 30, 3, 95.0, null, 95)]      // snaps to a near guide
    [InlineData(0, 0, 1, 90, 30, 3, 120.0, null, 90)]     // ignores a far one
    [InlineData(0, 0, 1, 10, 10, 1, 13.0, 7.0, 7)]        // the Y guide wins a tie
    public void ResizeWidth_FollowsThePointerWithinThePage(double ax, double ay, double sign, double px, double py,
        double aspect, double? snapX, double? snapY, double expected) =>
        Assert.Equal(expected, SignatureGeometry.ResizeWidth(ax, ay, sign, sign, px, py, 600, 400, aspect, snapX, snapY), 9);
}
