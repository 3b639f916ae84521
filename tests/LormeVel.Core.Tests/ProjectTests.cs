/*
 * Checks the project file. EditableProject.Save packs the source PDF together with marks, page
 * rotations, an undo/redo timeline and form values. Load unpacks the PDF to a given path and
 * returns the edits. Save first validates everything against the PDF and writes nothing when it
 * refuses. Load refuses a project whose stored PDF was replaced.
 */
using System.IO.Compression;
using System.Text.Json;

namespace LormeVel.Core.Tests;

public class ProjectTests
{
    /// <summary>
    /// Values are compared as JSON, because records holding arrays or dictionaries compare those
    /// members by reference.
    /// </summary>
    static string Json(object value) => JsonSerializer.Serialize(value);

    [Fact]
    public void SaveThenLoad_GivesTheSameEditsAndPdf()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200);
        var project = folder.File("p.aipdf");
        // Page numbers are zero-based; the second mark is a reversed arrow with an explicit stroke
        // value.
        PdfMarkup[] marks = [new(1, MarkupKind.Text, .1, .1, .5, .2, "Hallo", Bold: true), new(0, MarkupKind.Arrow, .9, .1, .2, .8, Stroke: 0xFF0000FFu)];
        var rotations = new Dictionary<int, int> { [1] = 270 };
        // The timeline holds two undo states and one redo state, each a list of marks with its
        // rotations.
        var history = new ProjectTimeline([new([marks[0]], new()), new([], new() { [0] = 90 })], [new([], new())]);

        EditableProject.Save(source, project, "a.pdf", marks, rotations, history);
        var loaded = EditableProject.Load(project, folder.File("b.pdf"));

        Assert.Equal(Json(new { Marks = marks, Rotations = rotations, History = history }), Json(new { loaded.Marks, loaded.Rotations, loaded.History }));
        // The PDF comes back byte for byte.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(folder.File("b.pdf")));
        // An existing project is replaced only when asked to.
        Assert.Throws<IOException>(() => EditableProject.Save(source, project, "a.pdf", []));
        EditableProject.Save(source, project, "a.pdf", [], overwrite: true);
        Assert.Empty(EditableProject.Load(project, folder.File("c.pdf")).Marks);
    }

    /// <summary>
    /// Page 2 does not exist in a two-page PDF, 1.5 lies outside the page, and 45 is not a quarter
    /// turn. Each row breaks one rule while the others stay valid.
    /// </summary>
    [Theory]
    [InlineData(2, .5, 90)]  // page past the end of the PDF
    [InlineData(0, 1.5, 90)] // coordinates are fractions of the page
    [InlineData(0, .5, 45)]  // quarter turns only
    public void Save_RefusesEditsThePdfCannotHold(int page, double x2, int rotation)
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("a.pdf", 100, 200);

        Assert.Throws<InvalidDataException>(() => EditableProject.Save(source, folder.File("p.aipdf"), "a.pdf",
            [new(page, MarkupKind.Frame, .1, .1, x2, .2)], new Dictionary<int, int> { [1] = rotation }));
        Assert.Equal(["a.pdf"], Directory.GetFileSystemEntries(folder.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void FormValues_RoundTripAndMustFitTheFields()
    {
        using var folder = new TestFolder();
        var source = folder.Form("f.pdf", new PdfMarkup(0, MarkupKind.FormText, .1, .1, .5, .2, "Name"));
        // One undo state holds a blank value for the single text field.
        var history = new ProjectTimeline([new([], new(), [""])], []);

        EditableProject.Save(source, folder.File("p.aipdf"), "f.pdf", [], null, history, ["Anna"]);
        var loaded = EditableProject.Load(folder.File("p.aipdf"), folder.File("b.pdf"));

        Assert.Equal(["Anna"], loaded.FormValues!);
        Assert.Equal([""], loaded.History!.Undo[0].FormValues!);
        var q = folder.File("q.aipdf");
        // Two values for a one-field form are refused, and so is a line break in a single-line
        // field.
        Assert.Throws<InvalidDataException>(() => EditableProject.Save(source, q, "f.pdf", [], formValues: ["Anna", "Bert"]));
        Assert.Throws<InvalidDataException>(() => EditableProject.Save(source, q, "f.pdf", [], formValues: ["a\nb"]));
        // A state with form values carries no marks.
        Assert.Throws<InvalidDataException>(() => EditableProject.Save(source, q, "f.pdf", [new(0, MarkupKind.Frame, .1, .1, .2, .2)], formValues: ["Anna"]));
        Assert.False(File.Exists(q));
    }

    [Fact]
    public void Load_RefusesAChangedPdfInsideTheProject()
    {
        using var folder = new TestFolder();
        var project = folder.File("p.aipdf");
        EditableProject.Save(folder.Pdf("a.pdf", 100), project, "a.pdf", []);
        using (var zip = ZipFile.Open(project, ZipArchiveMode.Update))
        {
            // The stored source.pdf is replaced by a different PDF.
            zip.GetEntry("source.pdf")!.Delete();
            using var entry = zip.CreateEntry("source.pdf").Open();
            entry.Write(File.ReadAllBytes(folder.Pdf("b.pdf", 200)));
        }

        Assert.Throws<InvalidDataException>(() => EditableProject.Load(project, folder.File("c.pdf")));
        // The refused load writes no output.
        Assert.False(File.Exists(folder.File("c.pdf")));
    }
}
