/*
 * Hosts the generated parameter form for one Grasshopper document in an Eto window and drives
 * re-solve and bake runs from it. The constructor builds a ParameterFormPanel from the model. It
 * then stacks a header, a scrollable form area, a separator and a footer holding two buttons, an
 * auto-bake check box and a status label. Both buttons and every field's ValueChanged event lead
 * to TriggerExecution. TriggerExecution runs GhDefinitionExecutor.Execute through
 * RhinoApp.InvokeOnUiThread and writes the resulting counts to the status label.
 */
using System;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Plugin.Execution;
using BelviRel.Grasshopper.Plugin.Rendering;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino;

namespace BelviRel.Grasshopper.Plugin.UI
{
    /// <summary>
    /// The BelviRel Form UI window. Displays parameters from the target definition's
    /// grouping comments and provides controls to trigger re-solve & bake operations.
    /// </summary>
    public sealed class SeldenexFormWindow : Form
    {
        private readonly GH_Document _document;
        private readonly ParameterFormPanel _formPanel;
        private readonly CheckBox _chkAutoBake;
        private readonly Label _lblStatus;
        /// <summary>
        /// Passed unchanged to every execution; defaults to "BelviRel::Grasshopper".
        /// </summary>
        private readonly string _bakeLayer;

        public SeldenexFormWindow(GH_Document document, FormModel model, bool autoBake = true, string bakeLayer = "BelviRel::Grasshopper")
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // Checked here because the model is read below for the status text and field
            // subscriptions.
            if (model == null) throw new ArgumentNullException(nameof(model));

            _bakeLayer = bakeLayer;

            // Falls back to a generic caption when the document has no display name.
            Title = "BelviRel Form - " + (document.DisplayName ?? "Grasshopper Definition");
            ClientSize = new Size(420, 560);
            MinimumSize = new Size(340, 400);

            _formPanel = new ParameterFormPanel(model);

            _chkAutoBake = new CheckBox
            {
                Text = "Auto-bake to Rhino on solve",
                Checked = autoBake
            };

            // Example: a model with two sections holding 3 and 4 fields reads "Ready (2 sections,
            // 7 parameters)".
            _lblStatus = new Label
            {
                Text = $"Ready ({model.Sections.Count} sections, {CountFields(model)} parameters)",
                TextColor = Colors.Gray,
                VerticalAlignment = VerticalAlignment.Center
            };

            var btnResolve = new Button
            {
                Text = "Re-solve Definition",
                Width = 140
            };
            // Checked is nullable; an indeterminate state counts as off, so this button bakes only
            // when the box is ticked.
            btnResolve.Click += (s, e) => TriggerExecution(_chkAutoBake.Checked ?? false);

            var btnBakeOnly = new Button
            {
                Text = "Bake to Rhino",
                Width = 120
            };
            // Bakes regardless of the check box state.
            btnBakeOnly.Click += (s, e) => TriggerExecution(true);

            // Setup value changed listeners for auto-bake
            foreach (var section in model.Sections)
            {
                foreach (var field in section.Fields)
                {
                    field.ValueChanged += (f) => {
                        // The check box is read on each change rather than captured at
                        // construction, so toggling it takes effect for later edits.
                        if (_chkAutoBake.Checked ?? false)
                        {
                            // A field change with auto-bake on always bakes; there is no
                            // solve-only run from an edit.
                            TriggerExecution(true);
                        }
                    };
                }
            }

            var headerLayout = new StackLayout
            {
                Padding = new Padding(12, 10),
                Spacing = 4,
                Items =
                {
                    new Label
                    {
                        Text = "BelviRel Parameter Form",
                        Font = Fonts.Sans(12, FontStyle.Bold)
                    },
                    new Label
                    {
                        Text = $"Target: {document.DisplayName ?? "Active Definition"}",
                        TextColor = Colors.DimGray
                    }
                }
            };

            var actionsLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    btnResolve,
                    btnBakeOnly,
                    _chkAutoBake
                }
            };

            var footerLayout = new StackLayout
            {
                Padding = new Padding(12, 10),
                Spacing = 8,
                Items =
                {
                    actionsLayout,
                    _lblStatus
                }
            };

            var scrollable = new Scrollable
            {
                Content = _formPanel,
                Border = BorderType.None
            };

            // Explicit tabular stacking to guarantee scalable center area
            var separator = new Panel
            {
                Height = 1,
                BackgroundColor = Color.FromArgb(200, 200, 200, 255)
            };

            var mainLayout = new TableLayout();
            mainLayout.Rows.Add(new TableRow(new TableCell(headerLayout)));
            // ScaleHeight gives only the form row the extra height on resize; header, separator
            // and footer keep their natural height.
            mainLayout.Rows.Add(new TableRow(new TableCell(scrollable)) { ScaleHeight = true });
            mainLayout.Rows.Add(new TableRow(new TableCell(separator)));
            mainLayout.Rows.Add(new TableRow(new TableCell(footerLayout)));

            Content = mainLayout;
        }

        private void TriggerExecution(bool bake)
        {
            try
            {
                // Set before dispatch so the label shows progress until the queued action replaces
                // it.
                _lblStatus.Text = "Solving...";
                
                // Perform execution on Rhino UI thread
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // Reads the model through the panel, whose fields the controls update as the
                    // user edits.
                    var result = GhDefinitionExecutor.Execute(_document, _formPanel.Model, bake, _bakeLayer);
                    _lblStatus.Text = $"Solved: {result.UpdatedParametersCount} params updated" +
                                      (bake ? $", {result.BakedObjectCount} objects baked" : "") +
                                      $" ({DateTime.Now:HH:mm:ss})";
                }));
            }
            catch (Exception ex)
            {
                // Shows the message of an exception raised while setting the label or queuing the
                // action.
                _lblStatus.Text = $"Error: {ex.Message}";
            }
        }

        private static int CountFields(FormModel model)
        {
            int count = 0;
            foreach (var section in model.Sections)
            {
                // Sums field counts across all sections; a model with no sections gives zero.
                count += section.Fields.Count;
            }
            return count;
        }
    }
}
