/*
 * Checks that PdfMarkupService.SaveCopy writes a new PDF with the drawn marks, page rotations and
 * form fields, and leaves the source file unchanged. Each test builds its PDFs in a TestFolder,
 * calls SaveCopy and reads the result back through PdfPig or PdfFormSession. The last test checks
 * that each refused call throws before any file is created.
 */
using UglyToad.PdfPig;

namespace LormeVel.Core.Tests;

public class SaveCopyTests
{
    /// <summary>
    /// An empty rotation map, so no page is turned.
    /// </summary>
    static readonly Dictionary<int, int> NoTurns = [];

    /// <summary>
    /// A form text mark on the first page with a preset value; the refusal test passes a dotted
    /// name through it.
    /// </summary>
    static PdfMarkup Field(string name) => new(0, MarkupKind.FormText, .1, .1, .6, .2, name, FormValue: "Erika");

    [Fact]
    public void SaveCopy_DrawsMarksAndTurnsPagesWithoutTouchingTheSource()
    {
        TestFonts.Install();
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 300, 320);
        var before = File.ReadAllBytes(source);
        PdfMarkup[] marks = [new(0, MarkupKind.Text, .1, .1, .9, .5, "Hallo Welt\nZeile zwei"), new(0, MarkupKind.Frame, .1, .6, .5, .8)];

        // Marks use page 0 for the first page, and the asserts below find the rotation on PdfPig
        // page 2, so key 1 turns the second page.
        PdfMarkupService.SaveCopy(source, folder.File("out.pdf"), marks, new Dictionary<int, int> { [1] = 90 });

        using (var copy = PdfDocument.Open(folder.File("out.pdf")))
        {
            var words = copy.GetPage(1).GetWords().ToArray();
            Assert.Equal(["Hallo", "Welt", "Zeile", "zwei"], words.Select(w => w.Text));
            // The box starts 30 pt from the left and 40 pt from the top of the 400 pt page; the
            // text sits 2 pt inside, its second line below the first.
            Assert.InRange(words[0].BoundingBox.Left, 31.5, 33);
            Assert.InRange(words[0].BoundingBox.Top, 345, 358);
            // The third word's top lies below the first word's bottom, so "Zeile" starts a new
            // line.
            Assert.True(words[2].BoundingBox.Top < words[0].BoundingBox.Bottom);
            Assert.Equal(0, copy.GetPage(1).Rotation.Value);
            Assert.Equal(90, copy.GetPage(2).Rotation.Value);
        }
        // The source bytes must match the snapshot taken before saving.
        Assert.Equal(before, File.ReadAllBytes(source));
    }

    [Fact]
    public void SaveCopy_WritesFormFieldMarksAsFields()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 400);
        PdfMarkup[] marks = [Field("Name"), new(0, MarkupKind.FormCheck, .1, .3, .4, .35, "Zustimmung", FormSelected: true),
            new(0, MarkupKind.FormCombo, .1, .5, .6, .6, "Land", FormValue: "AT", FormChoices: "DE\nAT")];

        PdfMarkupService.SaveCopy(source, folder.File("out.pdf"), marks, NoTurns);

        using var session = new PdfFormSession(folder.File("out.pdf"));
        // The checked box reads back as the PDF name "/Yes".
        Assert.Equal([("Name", "Erika"), ("Zustimmung", "/Yes"), ("Land", "AT")], session.Fields.Select(f => (f.Name, f.Value)));
    }

    [Fact]
    public void SaveCopy_RefusesBeforeWritingAnything()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 400);
        var taken = folder.Pdf("taken.pdf", 400);
        var form = folder.File("form.pdf");
        // This copy already holds a form field, so it can serve as a source for the refusal below.
        PdfMarkupService.SaveCopy(source, form, [Field("Name")], NoTurns);
        // Sorted, so the final comparison does not depend on listing order.
        var files = Directory.GetFiles(folder.Path).Order().ToArray();

        // An existing target file is refused.
        Assert.Throws<IOException>(() => PdfMarkupService.SaveCopy(source, taken, [], NoTurns));
        // Paths differing only in case count as the source.
        Assert.Throws<IOException>(() => PdfMarkupService.SaveCopy(source, folder.File("A.pdf"), [], NoTurns));
        // A source that already has form fields is refused.
        Assert.Throws<PdfInteractiveFormException>(() => PdfMarkupService.SaveCopy(form, folder.File("b.pdf"), [], NoTurns));
        // A field name with a dot is refused.
        Assert.Throws<ArgumentException>(() => PdfMarkupService.SaveCopy(source, folder.File("c.pdf"), [Field("a.b")], NoTurns));

        Assert.Equal(files, Directory.GetFiles(folder.Path).Order());
    }
}
