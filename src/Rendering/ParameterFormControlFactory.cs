using System;
using System.Globalization;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Core.Model;
using Eto.Drawing;
using Eto.Forms;

namespace BelviRel.Grasshopper.Plugin.Rendering
{
    /// <summary>
    /// Maps a <see cref="FormField"/> to the appropriate Eto.Forms control. GH definitions
    /// carry per-param sub-types — Int vs Number, Text vs Enum, etc. — that Eto can render distinctly.
    ///
    /// Returned control wires its native change event to <see cref="FormField.SetValue"/>,
    /// so callers never need to wire change events themselves.
    /// </summary>
    public static class ParameterFormControlFactory
    {
        /// <summary>
        /// Returns the Eto control for the given field, wired for round-trip editing.
        /// For <see cref="ParameterType.Geometry"/> and <see cref="ParameterType.Unsupported"/>
        /// returns a disabled placeholder label rather than throwing — the form layout
        /// stays uniform across all GH param types.
        /// </summary>
        public static Control Create(FormField field)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));

            switch (field.Type)
            {
                case ParameterType.Number:
                    return CreateNumberStepper(field, decimalPlaces: 3);

                case ParameterType.Integer:
                    return CreateNumberStepper(field, decimalPlaces: 0);

                case ParameterType.Text:
                    return CreateTextBox(field);

                case ParameterType.Boolean:
                    return CreateCheckBox(field);

                case ParameterType.Color:
                    return CreateColorPicker(field);

                case ParameterType.Enum:
                    return CreateTextBox(field); // Enums are edited as their raw string.

                case ParameterType.Geometry:
                    return CreateGeometryPlaceholder(field);

                case ParameterType.Unsupported:
                default:
                    return CreateUnsupportedPlaceholder(field);
            }
        }


        private static Control CreateNumberStepper(FormField field, int decimalPlaces)
        {
            var stepper = new NumericStepper
            {
                DecimalPlaces = decimalPlaces,
                Increment = decimalPlaces == 0 ? 1 : 0.1,
                MinValue = double.NegativeInfinity,
                MaxValue = double.PositiveInfinity,
                Value = ToDouble(field.EffectiveValue)
            };
            stepper.ValueChanged += (_, _) =>
            {
                // Integer params stay integer for definition-write precision.
                field.SetValue(decimalPlaces == 0 ? (object)(long)stepper.Value : stepper.Value);
            };
            return stepper;
        }

        private static Control CreateTextBox(FormField field)
        {
            var text = new TextBox { Text = field.EffectiveValue?.ToString() ?? string.Empty };
            text.TextChanged += (_, _) => field.SetValue(text.Text);
            return text;
        }

        private static Control CreateCheckBox(FormField field)
        {
            var check = new CheckBox { Text = field.Name, Checked = ToBool(field.EffectiveValue) };
            check.CheckedChanged += (_, _) => field.SetValue(check.Checked ?? false);
            return check;
        }

        private static Control CreateColorPicker(FormField field)
        {
            // ColorPicker handles its own rendering across Mac/Windows.
            var picker = new ColorPicker
            {
                Value = ParseColor(field.EffectiveValue as string) ?? Colors.White
            };
            picker.ValueChanged += (_, _) => field.SetValue(ToHexString(picker.Value));
            return picker;
        }

        private static Control CreateGeometryPlaceholder(FormField field)
        {
            // Geometry is edited on the GH canvas; the form only shows a labeled placeholder.
            bool hasValue = field.EffectiveValue != null;
            return new Label
            {
                Text = hasValue
                    ? $"{field.Name}: (geometry set -- edit via the GH canvas)"
                    : $"{field.Name}: (no geometry -- edit via the GH canvas)",
                Enabled = false
            };
        }

        private static Control CreateUnsupportedPlaceholder(FormField field)
        {
            return new Label
            {
                Text = $"{field.Name}: unsupported parameter type ({field.Type}) -- cannot render",
                Enabled = false,
                TextColor = Colors.Red
            };
        }

        private static double ToDouble(object value)
        {
            return value switch
            {
                double d => d,
                float f => f,
                int i => i,
                long l => l,
                decimal m => (double)m,
                string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => 0.0
            };
        }

        private static bool ToBool(object value)
        {
            return value switch
            {
                bool b => b,
                string s when bool.TryParse(s, out var parsed) => parsed,
                _ => false
            };
        }

        private static Color? ParseColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Accept "#RRGGBB", "#AARRGGBB", or a comma-separated "R,G,B"
            try
            {
                if (value.StartsWith("#", StringComparison.Ordinal))
                {
                     return Color.Parse(value);
                }
                var parts = value.Split(',');
                if (parts.Length == 3
                    && byte.TryParse(parts[0].Trim(), out var r)
                    && byte.TryParse(parts[1].Trim(), out var g)
                    && byte.TryParse(parts[2].Trim(), out var b))
                {
                    return Color.FromArgb(r, g, b, 255);
                }
            }
            catch (FormatException)
            {
                // Falls through to null → caller falls back to white.
            }
            return null;
        }

        private static string ToHexString(Color color)
        {
            return $"#{(byte)(color.R * 255):X2}{(byte)(color.G * 255):X2}{(byte)(color.B * 255):X2}";
        }
    }
}
