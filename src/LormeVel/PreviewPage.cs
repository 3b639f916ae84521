/*
 * Carries one rendered page bitmap with its display size and fit factor.
 */
using System.Windows.Media.Imaging;

namespace LormeVel;

sealed record PreviewPage(BitmapImage Image, double Width, double Height, double FitFactor);
