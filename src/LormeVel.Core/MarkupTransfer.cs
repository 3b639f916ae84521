/*
 * Moves a markup to another page at the pointer position and scales its extent by the ratio of the
 * two page sizes. Coordinates are treated as fractions of the page. It returns null for a negative
 * page, any non-finite or non-positive size, or any non-finite position.
 */
using System;
namespace LormeVel.Core;
public static class MarkupTransfer {
    public static PdfMarkup? ToPage(PdfMarkup source, int page, double sourceWidth, double sourceHeight,
        double targetWidth, double targetHeight, double grabX, double grabY, double pointerX, double pointerY) {
        if (page < 0 || !double.IsFinite(sourceWidth) || !double.IsFinite(sourceHeight) ||
            !double.IsFinite(targetWidth) || !double.IsFinite(targetHeight) ||
            Math.Min(Math.Min(sourceWidth, sourceHeight), Math.Min(targetWidth, targetHeight)) <= 0 ||
            !double.IsFinite(grabX) || !double.IsFinite(grabY) || !double.IsFinite(pointerX) || !double.IsFinite(pointerY)) return null;
        // These are scale factors for coordinate deltas. For example, a source 600 wide and a
        // target 300 wide give 2, so a width of 0.4 becomes 0.8.
        double sxToUnit = sourceWidth / targetWidth, syToUnit = sourceHeight / targetHeight;
        double width = (source.X2 - source.X1) * sxToUnit, height = (source.Y2 - source.Y1) * syToUnit;
        // An object larger than a whole page after scaling is refused; the tolerance only absorbs
        // rounding, which the clamps then remove.
        if (Math.Abs(width) > 1.0000000001 || Math.Abs(height) > 1.0000000001) return null;
        width = Math.Clamp(width, -1, 1);
        height = Math.Clamp(height, -1, 1);
        // Clamp so the whole transferred object remains on the target page instead of vanishing outside its media box.
        double x = pointerX + (source.X1 - grabX) * sxToUnit, y = pointerY + (source.Y1 - grabY) * syToUnit;
        // A negative width (X2 left of X1) shifts the allowed range: width 0.3 keeps x in 0..0.7,
        // width -0.3 keeps it in 0.3..1.
        x = Math.Clamp(x, Math.Max(0, -width), Math.Min(1, 1 - width));
        y = Math.Clamp(y, Math.Max(0, -height), Math.Min(1, 1 - height));
        return source with { Page = page, X1 = x, Y1 = y, X2 = Math.Clamp(x + width, 0, 1), Y2 = Math.Clamp(y + height, 0, 1) };
    }
}
