using System;
using Eto.Drawing;
using Eto.Forms;
using BelviRel.Grasshopper.Core.Rendering;

namespace BelviRel.Grasshopper.Plugin.Rendering
{
    /// <summary>
    /// Builds the BelviRel Form UI from a <see cref="FormModel"/>. One section per
    /// group name; one row per field within a section. Two-column layout: parameter
    /// name on the left, control on the right.
    ///
    /// When the model has zero sections, the panel shows a disabled
    /// "(no parameters)" placeholder.
    /// </summary>
    public sealed class ParameterFormPanel : Panel
    {
        private readonly FormModel _model;

        public ParameterFormPanel(FormModel model)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            Content = BuildLayout();
        }

        public FormModel Model => _model;

        private Control BuildLayout()
        {
            var stack = new DynamicLayout
            {
                Spacing = new Size(8, 8),
                Padding = 12
            };

            if (_model.Sections.Count == 0)
            {
                stack.Add(new Label
                {
                    Text = "(no parameters)",
                    Enabled = false
                });
                return stack;
            }

            foreach (var section in _model.Sections)
            {
                stack.Add(new Label
                {
                    Text = section.GroupName,
                    Font = Fonts.Sans(10, FontStyle.Bold)
                });

                var fieldGrid = new TableLayout { Spacing = new Size(8, 4) };
                foreach (var field in section.Fields)
                {
                    var fieldControl = ParameterFormControlFactory.Create(field);
                    var nameLabel = new Label
                    {
                        Text = field.Name,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    fieldGrid.Rows.Add(new TableRow(
                        new TableCell(nameLabel, scaleWidth: false),
                        new TableCell(fieldControl, scaleWidth: true)));
                }

                stack.Add(fieldGrid);
            }

            return stack;
        }
    }
}
