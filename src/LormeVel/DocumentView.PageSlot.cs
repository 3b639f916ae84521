/*
 * Pairs each page's image, border, overlay and form canvases with its top position and height.
 */
using System.Windows.Controls;

namespace LormeVel;

public partial class DocumentView : System.Windows.Controls.UserControl
{
    private sealed partial record EditSnapshot;

    private sealed record PageSlot(Image Image, Border Container, Canvas Overlay, Canvas FormLayer, double Top, double Height)
    {
        /// <summary>
        /// Settable after construction, unlike the positional members.
        /// </summary>
        public bool Failed { get; set; }
    }
}
