/*
 * Checks that form fields drawn as markups become a working form: PdfMarkupService.SaveCopy writes
 * them, and PdfFormSession reads the fields and widgets back.
 */
namespace LormeVel.Core.Tests;

public class FormDesignExportTests
{
    [Fact]
    public void SaveCopy_DesignedFormReopensWithItsFields()
    {
        using var folder = new TestFolder();
        var source = folder.Pdf("form.pdf", 400);
        PdfMarkup[] marks =
        [
            new(0, MarkupKind.FormRadio, .1, .1, .4, .15, "Gruppe1", 10, FormOption: "Option1", FormLabel: "Option 1", FormSelected: true),
            new(0, MarkupKind.FormRadio, .1, .2, .4, .25, "Gruppe1", 10, FormOption: "Option2", FormLabel: "Option 2"),
            new(0, MarkupKind.FormCheck, .1, .3, .4, .35, "Checkbox1", 10, FormLabel: "Checkbox 1"),
            new(0, MarkupKind.FormCombo, .1, .4, .5, .46, "Dropdown1", 10, FormChoices: "Option 1\nOption 2", FormValue: "Option 2"),
        ];

        PdfMarkupService.SaveCopy(source, folder.File("out.pdf"), marks, new Dictionary<int, int>());

        using var form = new PdfFormSession(folder.File("out.pdf"));
        // The two radios named Gruppe1 become one field with two widgets, so three fields carry
        // four widgets.
        Assert.Equal(["Gruppe1", "Checkbox1", "Dropdown1"], form.Fields.Select(f => f.Name));
        // The radio field holds the name of the selected option, and the unticked check box holds
        // /Off.
        Assert.Equal(["/Option1", "/Off", "Option 2"], form.Fields.Select(f => f.Value));
        Assert.Equal(["Option 1", "Option 2"], form.Fields[2].Options!);
        // The combo box widget has no on value.
        Assert.Equal(["/Option1", "/Option2", "/Yes", null], form.Widgets.Select(w => w.OnValue));
        Assert.Equal(0, form.Unsupported);
    }
}
