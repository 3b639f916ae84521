/*
 * Checks the form designer's rules for renaming and editing field markups. PdfFormRename.Preview
 * shows what a renamed mark becomes. A radio joining an existing group is merged into it and
 * adjusted to that group. PdfFormDesigner.WithContent applies dialog values only to the properties
 * that a kind uses. NormalizeStructure keeps the structural properties of a mark from changing.
 */
namespace LormeVel.Core.Tests;

public class FormDesignerTests
{
    /// <summary>
    /// Every radio here has the same box on page 0; only the group, the option and the flags
    /// differ.
    /// </summary>
    static PdfMarkup Radio(string group, string option, bool selected = false, bool required = false) =>
        new(0, MarkupKind.FormRadio, .1, .1, .4, .15, group, 10, FormOption: option, FormSelected: selected, FormRequired: required, FormLabel: option);

    [Fact]
    public void Preview_RadioJoiningAGroupKeepsTheGroupRules()
    {
        PdfMarkup[] marks = [Radio("A", "Option1", true, true), Radio("A", "Option2", required: true), Radio("A", "Option1_2", required: true), Radio("B", "Option1", true)];

        // Mark 3 joins group A under option Option1.
        var rename = PdfFormRename.Preview(marks, 3, "A", "Neu", "x", "Option1", 0);

        Assert.True(rename.Merged);
        Assert.Equal(3, rename.Warnings.Length);
        // Option1 and Option1_2 are taken, so the option becomes Option1_3. The mark takes A's
        // required flag and loses its selection, because A already has Option1 selected.
        Assert.Equal(marks[3] with { Text = "A", FormLabel = "Neu", FormExport = "x", FormOption = "Option1_3", FormRequired = true, FormSelected = false }, rename.Mark);
    }

    [Fact]
    public void Preview_ClashOutsideARadioGroupIsNotMerged()
    {
        var text = new PdfMarkup(0, MarkupKind.FormText, .1, .1, .4, .15, "Name");
        var check = new PdfMarkup(0, MarkupKind.FormCheck, .1, .5, .4, .55, "Name");

        // Two text fields with the same name are not merged.
        Assert.False(PdfFormRename.Preview([text, text with { Text = "Anderes" }], 1, "Name", null, null, "Option1", 0).Merged);
        // A check box sharing the name of a radio option's field is not merged either.
        Assert.False(PdfFormRename.Preview([check, Radio("B", "Option1")], 1, "Name", "Option1", null, "Option1", 0).Merged);
    }

    [Fact]
    public void WithContent_KeepsWhatTheKindsDialogDoesNotShow()
    {
        var check = new PdfMarkup(0, MarkupKind.FormCheck, .1, .1, .4, .15, "C", FormValue: "v", FormChoices: "a", FormMultiline: true, FormOption: "O");
        var text = new PdfMarkup(0, MarkupKind.FormText, .1, .1, .4, .15, "T", FormLabel: "L", FormOption: "O", FormSelected: true, FormChoices: "a");
        var list = new PdfMarkup(0, MarkupKind.FormList, .1, .1, .4, .3, "L", Alignment: MarkupAlignment.Right, FormChoices: "a\nb", FormValue: "a");

        // A check box takes the name, label, selection, font size and required flag. It keeps its
        // alignment, option, value, multiline flag and choices.
        Assert.Equal(check with { Text = "C2", FormLabel = "Ja", FormSelected = true, FontSize = 9, FormRequired = true },
            PdfFormDesigner.WithContent(check, "C2", "Ja", true, true, 9, MarkupAlignment.Center, null, "X", "w", false, "b"));
        // A text field takes the value, multiline flag and alignment instead, and keeps its label,
        // option, selection and choices.
        Assert.Equal(text with { FormValue = "a\nb", FormMultiline = true, Alignment = MarkupAlignment.Center },
            PdfFormDesigner.WithContent(text, "T", "", false, false, 12, MarkupAlignment.Center, null, "X", "a\nb", true, "b"));
        // A list takes the choices and value but keeps its right alignment.
        Assert.Equal(list with { FormChoices = "b\nc", FormValue = "c" },
            PdfFormDesigner.WithContent(list, "L", "", false, false, 12, MarkupAlignment.Left, null, "X", "c", false, "b\nc"));
    }

    [Fact]
    public void NormalizeStructure_KeepsTheOriginalsKindPageBoxAndMissingLabel()
    {
        var radio = Radio("A", "Option1") with { FormLabel = null };
        // The dialog shows a missing label as blank; an unchanged dialog gives back the same mark.
        var same = PdfFormDesigner.WithContent(radio, "A", "", false, false, 10, MarkupAlignment.Left, null, "Option1", "", false, "");
        var moved = same with { Page = 1, Kind = MarkupKind.FormCheck, X1 = .5, FormLabel = "Neu" };

        // An unchanged dialog result normalizes back to the original exactly, with the label still
        // null.
        Assert.Equal(radio, PdfFormRename.NormalizeStructure([radio, same], 0)[1]);
        // The page, kind and X1 of moved fall back to those of radio; only the new label stays.
        Assert.Equal(radio with { FormLabel = "Neu" }, PdfFormRename.NormalizeStructure([radio, moved], 0)[1]);
    }
}
