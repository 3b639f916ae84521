/*
 * Computes signature layout: the width-to-height ratio, a centered fit inside a box, and the width
 * while dragging a resize handle with optional snapping. Aspect supplies the ratio the other two
 * methods take; they share no state.
 */
using System.Buffers.Binary;

namespace LormeVel.Core;

public static class SignatureGeometry
{
    /// <summary>
    /// For PNG data the ratio is the IHDR width over height after PngBytes validates them, so a 600
    /// by 200 image gives 3; stroke data always uses 3.
    /// </summary>
    public static double Aspect(string data) =>
        SignaturePath.IsPng(data)
            ? (double)BinaryPrimitives.ReadInt32BigEndian(SignaturePath.PngBytes(data).AsSpan(16, 4)) /
              BinaryPrimitives.ReadInt32BigEndian(SignaturePath.PngBytes(data).AsSpan(20, 4))
            : 3;

    /// <summary>
    /// Largest box of the given ratio that fits, centered: a 100 by 100 area with aspect 3 gives
    /// width 100 and height 33.3, shifted down by 33.3.
    /// </summary>
    public static (double X, double Y, double Width, double Height) Fit(double x, double y,
        double width, double height, double aspect)
    {
        var fittedWidth = Math.Min(width, height * aspect);
        var fittedHeight = fittedWidth / aspect;
        return (x + (width - fittedWidth) / 2, y + (height - fittedHeight) / 2, fittedWidth, fittedHeight);
    }

    public static double ResizeWidth(double anchorX, double anchorY, double signX, double signY,
        double pointerX, double pointerY, double pageWidth, double pageHeight, double aspect,
        double? snapX = null, double? snapY = null, double snapTolerance = 7)
    {
        // Bounded by the room between the anchor and the page edge on the side the handle moves
        // toward, horizontally and vertically, with vertical room times aspect.
        var maximum = Math.Max(0, Math.Min(signX > 0 ? pageWidth - anchorX : anchorX,
            (signY > 0 ? pageHeight - anchorY : anchorY) * aspect));
        var minimum = Math.Min(maximum, Math.Max(1, aspect));
        var desiredWidth = (pointerX - anchorX) * signX;
        var desiredHeight = (pointerY - anchorY) * signY;
        // Projects the pointer offset onto the diagonal (1, 1/aspect) so the ratio stays locked;
        // with aspect 1 and offsets 40 and 20 the width is 30.
        var width = Math.Clamp((desiredWidth + desiredHeight / aspect) / (1 + 1 / (aspect * aspect)), minimum, maximum);
        var best = snapTolerance;
        var chosen = width;
        void Candidate(double candidate)
        {
            if (candidate < minimum || candidate > maximum) return;
            // Distance is measured along the diagonal in page units; within snapTolerance the
            // closest candidate wins, and on a tie the later Y snap does.
            var distance = Math.Abs(candidate - width) * Math.Sqrt(1 + 1 / (aspect * aspect));
            if (distance <= best) { best = distance; chosen = candidate; }
        }
        if (snapX is double gx) Candidate((gx - anchorX) * signX);
        // A Y guide fixes the height, which the aspect converts to a width.
        if (snapY is double gy) Candidate((gy - anchorY) * signY * aspect);
        return chosen;
    }
}
