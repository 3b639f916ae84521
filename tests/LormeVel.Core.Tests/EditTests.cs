/*
 * Exercises an undo/redo history of whole states and the moving of a markup onto a page of another
 * size. EditHistory is handed the current state on each Undo or Redo. It returns the state to show
 * and puts the current one on the other stack. Its state lists read newest first, and Restore
 * takes them back in that form. MarkupTransfer.ToPage rescales an object by the ratio of the two
 * pages, moves its grabbed point to the pointer and clamps the object to the page.
 */
namespace LormeVel.Core.Tests;

public class EditTests
{
    [Fact]
    public void History_UndoesRedoesAndANewEditClearsRedo()
    {
        var history = new EditHistory<string>();
        history.Record("a");
        history.Record("b");

        // Undo is handed the current state, so "c" goes onto the redo stack and the last recorded
        // "b" comes back.
        Assert.Equal("b", history.Undo("c"));
        Assert.Equal("a", history.Undo("b"));
        Assert.Throws<InvalidOperationException>(() => history.Undo("a"));
        // Redo states are listed top first: "b" was pushed by the second undo, after "c".
        Assert.Equal(["b", "c"], history.RedoStates());
        Assert.Equal("b", history.Redo("a"));
        // The redo had left "c" on its stack, and any new record drops it.
        history.Record("b");
        Assert.False(history.CanRedo);
        Assert.Equal(["b", "a"], history.UndoStates());
    }

    [Fact]
    public void Restore_KeepsTheNewestStateOnTop()
    {
        var history = new EditHistory<int>();
        foreach (var state in new[] { 1, 2, 3 }) history.Record(state);
        // Undo(4) returns 3 and leaves undo [2, 1] and redo [4], the lists handed to Restore.
        history.Undo(4);
        var restored = new EditHistory<int>();

        restored.Restore(history.UndoStates(), history.RedoStates());

        Assert.Equal(2, restored.Undo(3));
        Assert.Equal(3, restored.Redo(2));
        Assert.Equal(4, restored.Redo(3));
    }

    // Source page 600 × 400 onto a target page 300 × 400: widths double, heights stay.
    static PdfMarkup? Transfer(double x1, double x2, double pointerX, int page = 1, double targetWidth = 300) =>
        MarkupTransfer.ToPage(new PdfMarkup(0, MarkupKind.Arrow, x1, .2, x2, .3), page, 600, 400, targetWidth, 400, x1, .2, pointerX, .2);

    /// <summary>
    /// First row traced: the arrow spans .2 of the 600 wide page, 120 units, which is .4 of the 300
    /// wide target. Its grabbed end .1 lands on the pointer .5, giving .5 to .9. With the pointer
    /// at .9 the far end would reach 1.3, so both ends shift left by .3.
    /// </summary>
    [Theory]
    [InlineData(.1, .3, .5, .5, .9)]  // scaled to the target
    [InlineData(.1, .3, .9, .6, 1)]   // clamped at the right edge
    [InlineData(.1, .3, -.5, 0, .4)]  // and at the left
    [InlineData(.3, .1, .1, .4, 0)]   // a reversed arrow keeps both ends on the page
    public void ToPage_ScalesAndKeepsTheObjectOnThePage(double x1, double x2, double pointerX, double ex1, double ex2)
    {
        var moved = Transfer(x1, x2, pointerX)!;

        Assert.Equal((1, ex1, ex2, .2, .3), (moved.Page, Math.Round(moved.X1, 9), Math.Round(moved.X2, 9), Math.Round(moved.Y1, 9), Math.Round(moved.Y2, 9)));
    }

    /// <summary>
    /// An arrow from 0 to .6 spans 360 units, more than the 300 wide target. The other rows give a
    /// negative page, a target of width zero and a NaN pointer.
    /// </summary>
    [Theory]
    [InlineData(.6, .5, 1, 300)]  // wider than the target page
    [InlineData(.3, .5, -1, 300)]
    [InlineData(.3, .5, 1, 0)]
    [InlineData(.3, double.NaN, 1, 300)]
    public void ToPage_RefusesWhatCannotBePlaced(double x2, double pointerX, int page, double targetWidth) =>
        Assert.Null(Transfer(0, x2, pointerX, page, targetWidth));
}
