/*
 * Wraps a text box in a two-column grid with up and down repeat buttons in a narrow right column.
 * Clicks and the Up/Down keys become stepped, clamped edits of the number typed in the box. Both
 * paths go through one local Step routine. It parses the current text, adds the step, clamps to
 * the range and writes the result back, then raises the optional change callback.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LormeVel;

static class NumberField
{
    internal static FrameworkElement Wrap(TextBox field, double min, double max, double step, Action? changed = null)
    {
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new (26) });
        panel.Children.Add(field);

        var buttons = new Grid();
        buttons.RowDefinitions.Add(new RowDefinition());
        buttons.RowDefinitions.Add(new RowDefinition());
        Grid.SetColumn(buttons, 1);
        panel.Children.Add(buttons);
        void Step(double delta)
        {
            // Unparsable, infinite or NaN text restarts from min, so with min 0, max 10 and step
            // 0.5, an empty box becomes 0.5 after one Up.
            if (!double.TryParse(field.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value)) value = min;
            // The 0.## format keeps at most two decimals in the current culture, so 3.0 is written
            // as 3 and 1.5 as 1.5.
            field.Text = Math.Clamp(value + delta, min, max).ToString("0.##", CultureInfo.CurrentCulture);
            changed?.Invoke();
        }
        for (var row = 0; row < 2; row++)
        {
            var up = row == 0;
            // Focusable is false so clicking leaves keyboard focus in the text box; Delay and
            // Interval are the milliseconds before and between repeats while held.
            var button = new RepeatButton { Focusable = false, Delay = 350, Interval = 80, Padding = new (0), Margin = new (1, 0, 0, 0), ToolTip = up ? "Erhöhen" : "Verringern" };
            button.SetResourceReference(FrameworkElement.StyleProperty, "NumberStepButton");
            AutomationProperties.SetName(button, up ? "Erhöhen" : "Verringern");
            button.Content = new Path
            {
                Data = Geometry.Parse(up ? "M 1,5 L 5,1 L 9,5" : "M 1,1 L 5,5 L 9,1"), Width = 9, Height = 5,
                Stretch = Stretch.Uniform, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round
            };
            ((Path)button.Content).SetResourceReference(Shape.StrokeProperty, "Ink");
            // up is declared inside the loop, so each handler captures its own direction.
            button.Click += (_, _) => Step(up ? step : -step);
            Grid.SetRow(button, row);
            buttons.Children.Add(button);
        }

        field.PreviewKeyDown += (_, e) =>
        {
            // Marking the key handled stops the text box from processing the arrow key itself.
            if (e.Key is Key.Up or Key.Down) { Step(e.Key == Key.Up ? step : -step); e.Handled = true; }
        };
        return panel;
    }
}
