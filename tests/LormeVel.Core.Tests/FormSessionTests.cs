/*
 * Checks filling an existing form. PdfFormSession opens a file, lists its supported fields with
 * their current values and its widgets with their positions. SaveCopy writes a copy with one value
 * per field, in the Fields order. Each value must suit its field and the WinAnsi encoding, and a
 * refused save leaves no file. The Form helper builds seven widgets, but the two Wahl radios share
 * one field, so the values array has six entries.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace LormeVel.Core.Tests;

public class FormSessionTests
{
    /// <summary>A field 0.4 × 0.1 of the page in one of two columns, one row per two slots.</summary>
    static PdfMarkup Field(int slot, MarkupKind kind, string name, string value = "", string choices = "",
        string option = "A", bool multiline = false) =>
        new(0, kind, .05 + slot % 2 * .5, .05 + slot / 2 * .2, .45 + slot % 2 * .5, .15 + slot / 2 * .2, name,
            FormValue: value, FormOption: option, FormMultiline: multiline, FormChoices: choices);

    /// <summary>
    /// Slot 3 lies in the right column, with x from .55, and in the second row, with y from .25;
    /// the widget position assertion reads these values back.
    /// </summary>
    static string Form(TestFolder folder) => folder.Form("form.pdf",
        Field(0, MarkupKind.FormText, "Name"),
        Field(1, MarkupKind.FormText, "Notiz", multiline: true),
        Field(2, MarkupKind.FormCheck, "Ok"),
        Field(3, MarkupKind.FormRadio, "Wahl", option: "A"),
        Field(4, MarkupKind.FormRadio, "Wahl", option: "B"),
        Field(5, MarkupKind.FormCombo, "Farbe", "rot", "rot\nblau"),
        Field(6, MarkupKind.FormList, "Größe", "S", "S\nM\nL"));

    static string[] Values(string path)
    {
        using var session = new PdfFormSession(path);
        return [.. session.Fields.Select(f => f.Value)];
    }

    [Fact]
    public void SaveCopy_WritesValuesThatReadBack()
    {
        using var folder = new TestFolder();
        var source = Form(folder);
        // Radio and check box values are PDF names such as /Yes and /B, while text values are
        // plain strings. ö and € both exist in WinAnsi.
        string[] values = ["Jörg €", "Zeile 1\nZeile 2", "/Yes", "/B", "blau", "L"];

        using (var session = new PdfFormSession(source))
        {
            Assert.Equal(0, session.Unsupported);
            // Positions are fractions of the page from its top left corner.
            Assert.Equal((.55, .25), (Math.Round(session.Widgets[3].X, 6), Math.Round(session.Widgets[3].Y, 6)));
            Assert.Equal("/A", session.Widgets[3].OnValue);
            // SaveCopy runs while the session is still open and leaves the source file as it was,
            // which the last assertion checks.
            session.SaveCopy(folder.File("b.pdf"), values);
        }

        Assert.Equal(values, Values(folder.File("b.pdf")));
        Assert.Equal(["", "", "/Off", "/Off", "rot", "S"], Values(source));
    }

    [Theory]
    [InlineData(0, "a\nb")]  // one-line field
    [InlineData(0, "a\rb")]
    [InlineData(4, "grün")]  // not an option of the combo box
    public void SaveCopy_RefusesValuesTheFieldCannotHold(int field, string value)
    {
        using var folder = new TestFolder();
        using var session = new PdfFormSession(Form(folder));
        var values = session.Fields.Select(f => f.Value).ToArray();
        // Index 4 is the combo box Farbe, because the two radios before it merged into one field.
        values[field] = value;

        Assert.Throws<ArgumentException>(() => session.SaveCopy(folder.File("b.pdf"), values));
        Assert.False(File.Exists(folder.File("b.pdf")));
    }

    [Fact]
    public void SaveCopy_RefusesCharactersOutsideWinAnsi()
    {
        using var folder = new TestFolder();
        using var session = new PdfFormSession(Form(folder));
        var values = session.Fields.Select(f => f.Value).ToArray();
        // Ω has no WinAnsi code, so the save is refused as unsupported rather than as an invalid
        // argument.
        values[0] = "Ωmega";

        Assert.Throws<NotSupportedException>(() => session.SaveCopy(folder.File("b.pdf"), values));
        Assert.Equal(["form.pdf"], Directory.GetFileSystemEntries(folder.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void Session_CountsReadOnlyFieldsAndPushbuttonsAsUnsupported()
    {
        using var folder = new TestFolder();
        var source = folder.Form("form.pdf", Field(0, MarkupKind.FormText, "Fest"), Field(1, MarkupKind.FormCheck, "Knopf"),
            Field(2, MarkupKind.FormText, "Frei"));
        using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        {
            var fields = document.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!;
            // Bit 1 of /Ff is the PDF read-only flag.
            fields.Elements.GetDictionary(0)!.Elements.SetInteger("/Ff", 1);
            // Bit 17, 1 << 16, marks a button field as a pushbutton, which turns the check box
            // into one.
            fields.Elements.GetDictionary(1)!.Elements.SetInteger("/Ff", 1 << 16);
            document.Save(folder.File("b.pdf"));
        }

        using var session = new PdfFormSession(folder.File("b.pdf"));

        // Both fields are counted and left out of Fields, so only Frei remains.
        Assert.Equal(2, session.Unsupported);
        Assert.Equal(["Frei"], session.Fields.Select(f => f.Name));
    }
}
