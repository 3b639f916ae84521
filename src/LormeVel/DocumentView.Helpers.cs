using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LormeVel.Core;

namespace LormeVel;

/// <summary>
/// The document surface: the reader with its toolbar and tool rail, and the merge and split panels.
/// </summary>
public partial class DocumentView : UserControl
{
	/// <summary>
	/// One text word as the PDF placed it: its box on the page plus the run styling it was
	/// drawn with. The text itself is carried along with the box.
	/// </summary>
	private record SelectableWord(
		string Text, Rect Box, string Font, double Size, uint Ink,
		bool Horizontal, double PageWidth, double PageHeight);

	/// <summary>A colour channel from 0..1 to a byte value 0..255, clamped and rounded.</summary>
	internal static uint ToChannel(double v) => (uint)Math.Round(Math.Clamp(v, 0, 1) * 255);

	/// <summary>
	/// Undo and redo share one history walk, and the flag picks the direction: false for undo, true
	/// for redo.
	/// </summary>
	private void UndoStep_Click(object sender, RoutedEventArgs e) => StepEditHistory(false);

	private void RedoStep_Click(object sender, RoutedEventArgs e) => StepEditHistory(true);

	/// <summary>Eases a drag distance: nothing within 10 units, then quadratic, capped at 130.</summary>
	internal static double EaseDrag(double d)
	{
		// The distance beyond the 10-unit dead zone; Max keeps short drags at zero instead of
		// negative.
		double a = Math.Max(0, Math.Abs(d) - 10);
		// Quadratic growth past the dead zone, capped, then given back the drag's sign: d = -80
		// gives a = 70 and -4900/350 = -14, and the 130 cap is reached once |d| passes about 223.
		return Math.CopySign(Math.Min(130, a * a / 350), d);
	}

	/// <summary>Read an eight-digit hex colour; false on anything else, so the caller keeps the ink.</summary>
	internal static bool TryReadHex(TextBox field, out uint v) =>
		uint.TryParse(field.Text.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
		&& field.Text.Trim().TrimStart('#').Length == 8;

	/// <summary>Letters and digits only, lower-cased.</summary>
	internal static string Fold(string x) => new(x.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

	/// <summary>
	/// The form's part of one undo step: its fields, its widgets and the field values.
	/// </summary>
	private sealed record FormEditState(LormeVel.Core.PdfFormSession.Field[] Fields,
		LormeVel.Core.PdfFormSession.Widget[] Widgets, string[] Values);

	/// <summary>One undo step: the markup stack, every page's quarter-turns, the form's state.</summary>
	private sealed partial record EditSnapshot(PdfMarkup[] Marks, Dictionary<int, int> Rotations, FormEditState Form);
}
