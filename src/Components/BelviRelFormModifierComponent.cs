/*
 * Hosts the BelviRel form editor inside Grasshopper. Each solve reads the Open, Auto Bake and
 * Layer inputs and stores the latter two on the component. It then walks the live document's
 * parameters through GhDocumentParameterWalker, turns them into a schema list by the naming
 * convention, and writes a count summary. When Open is true it also shows the form. The attributes
 * class repeats the same walk on a double-click and passes the stored AutoBake and Layer values.
 * Both paths end in OpenFormWindow, which runs on Rhino's UI thread and reuses the window while it
 * is visible.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Rhino;
using BelviRel.Grasshopper.Core.Convention;
using BelviRel.Grasshopper.Core.Model;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Plugin.Reflection;
using BelviRel.Grasshopper.Plugin.UI;
using BelviRel.Grasshopper.Plugin.Telemetry;

namespace BelviRel.Grasshopper.Plugin.Components
{
    /// <summary>
    /// A custom Grasshopper component that acts as a wrapper/host.
    /// On each solve, it walks the live GH_Document.
    /// Double-clicking the component opens the BelviRel form editor.
    /// </summary>
    public class BelviRelFormModifierComponent : GH_Component
    {
        /// <summary>
        /// The window opened last. It is set only inside the UI-thread delegate of OpenFormWindow
        /// and reset to null by its Closed handler, so the next open builds a fresh window.
        /// </summary>
        private SeldenexFormWindow _activeWindow;

        /// <summary>
        /// The Auto Bake and Layer inputs of the last solve, which a double-click opens the form with.
        /// </summary>
        internal bool AutoBake { get; private set; } = true;
        /// <summary>
        /// Until the first solve runs, a double-click uses these initial values, which match the
        /// input defaults registered below.
        /// </summary>
        internal string Layer { get; private set; } = "BelviRel::Grasshopper";

        public BelviRelFormModifierComponent()
            : base(
                "BelviRel Form",
                "SeldenexForm",
                "Auto-generates a parameter form from Inputs/Outputs groups, re-solves, and bakes geometry.",
                "BelviRel",
                "Form"
            )
        { }

        public override Guid ComponentGuid => new Guid("E0006151-6152-4A0E-9CF4-498000006151");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The registration order fixes the indices SolveInstance reads: 0 Open, 1 Auto Bake, 2
            // Layer.
            pManager.AddBooleanParameter("Open Form", "Open", "Set to true to launch the BelviRel parameter form editor.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Auto Bake", "Bake", "Whether to automatically bake output geometry to Rhino on solve.", GH_ParamAccess.item, true);
            pManager.AddTextParameter("Layer", "Layer", "Target Rhino layer name for baked output geometry.", GH_ParamAccess.item, "BelviRel::Grasshopper");

            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Summary", "Summary", "Introspected parameters and convention status.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                bool openForm = false;
                bool autoBake = true;
                string layer = "BelviRel::Grasshopper";

                DA.GetData(0, ref openForm);
                DA.GetData(1, ref autoBake);
                DA.GetData(2, ref layer);
                // These are stored before the document check and the walk, so the double-click
                // path sees the latest inputs even if the walk below throws.
                AutoBake = autoBake;
                Layer = layer;

                // 1. Walk the live GH_Document!
                var doc = OnPingDocument();
                // Without an owning document nothing is walked, and the Summary output stays unset
                // for this solve.
                if (doc == null) return;

                var rawDescriptors = GhDocumentParameterWalker.Walk(doc);
                var schemaList = GHModifiersNamingConvention.ToSchemaList(rawDescriptors);

                // Derive summary
                int inCount = 0;
                int outCount = 0;
                string geomIn = null;
                string geomOut = null;

                // Only non-geometry inputs and outputs are counted, while for geometry just the
                // nickname is kept, so with several matches the last one walked wins. Example: two
                // InputNonGeometry descriptors, one OutputNonGeometry and one InputGeometry
                // nicknamed Site give "Inputs: 2, Outputs: 1, GeomIn: Site, GeomOut: none".
                foreach (var desc in rawDescriptors)
                {
                    var role = GHModifiersNamingConvention.Classify(desc);
                    if (role == ParameterRole.InputNonGeometry) inCount++;
                    else if (role == ParameterRole.OutputNonGeometry) outCount++;
                    else if (role == ParameterRole.InputGeometry) geomIn = desc.NickName;

                    if (GHModifiersNamingConvention.IsGeometryPipeOutput(desc))
                    {
                        geomOut = desc.NickName;
                    }
                }

                string summary = $"Inputs: {inCount}, Outputs: {outCount}, GeomIn: {geomIn ?? "none"}, GeomOut: {geomOut ?? "none"}";
                DA.SetData(0, summary);

                UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.ComponentSolved", "ok");

                // 2. Open Form Editor if triggered
                if (openForm)
                {
                    // While Open stays true every solve calls this; a window that is already
                    // visible is only brought to the front.
                    OpenFormWindow(doc, schemaList, autoBake, layer);
                }
            }
            catch (Exception ex)
            {
                // The error is sent to ErrorDumpClient, logged as an error usage and shown on the
                // component; Summary is not set in this case.
                ErrorDumpClient.SendError(ex, "BelviRelFormModifierComponent.SolveInstance", false);
                UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.ComponentSolved", "error");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        public override void CreateAttributes()
        {
            m_attributes = new BelviRelFormAttributes(this);
        }

        /// <summary>
        /// Called from a solve or from a double-click. The body is queued onto Rhino's UI thread,
        /// so the _activeWindow check and the window creation happen there. Failures inside are
        /// reported and logged, not rethrown to the caller.
        /// </summary>
        public void OpenFormWindow(GH_Document doc, IReadOnlyList<ParameterSchema> schemaList, bool autoBake, string layer)
        {
            RhinoApp.InvokeOnUiThread((Action)delegate
            {
                try
                {
                    if (_activeWindow != null && _activeWindow.Visible)
                    {
                        _activeWindow.BringToFront();
                        return;
                    }

                    var model = new FormModel(schemaList);
                    _activeWindow = new SeldenexFormWindow(doc, model, autoBake, layer);
                    // Clearing the field on close lets the visibility check above create a new
                    // window next time instead of fronting a closed one.
                    _activeWindow.Closed += (s, e) => _activeWindow = null;
                    _activeWindow.Show();

                    UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.FormOpened", "ok");
                }
                catch (Exception ex)
                {
                    ErrorDumpClient.SendError(ex, "BelviRelFormModifierComponent.OpenFormWindow", false);
                    UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.FormOpened", "error");
                }
            });
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        private static Bitmap _cachedIcon;
        /// <summary>
        /// This static cache is shared by all instances, so the icon is built once on first access.
        /// </summary>
        protected override Bitmap Icon => _cachedIcon ?? (_cachedIcon = LoadIcon());

        private static Bitmap LoadIcon()
        {
            // Load designed PNG if embedded
            try
            {
                var assembly = typeof(BelviRelFormModifierComponent).Assembly;
                // A missing resource gives a null stream and any decoding failure is swallowed;
                // both fall through to the icon drawn below.
                using (var s = assembly.GetManifestResourceStream("BelviRel.Grasshopper.Plugin.Resources.component_icon.png"))
                {
                    if (s != null) return new Bitmap(s);
                }
            }
            catch { }

            // Fallback icon drawn in code
            var bmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(15, 23, 42)); // Very dark slate-navy background
                using (var font = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.FromArgb(56, 189, 248))) // Cyan text
                {
                    g.DrawString("ET", font, brush, 3, 5);
                }
            }
            return bmp;
        }
    }

    /// <summary>
    /// Custom canvas attributes that open the form editor on double-click.
    /// </summary>
    public class BelviRelFormAttributes : GH_ComponentAttributes
    {
        private readonly BelviRelFormModifierComponent _component;

        public BelviRelFormAttributes(BelviRelFormModifierComponent component)
            : base(component)
        {
            _component = component;
        }

        /// <summary>
        /// The document is walked again at click time, so the form reflects the current groups, but
        /// Auto Bake and Layer come from the last solve. Without a document the click goes to the
        /// default handling.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Intercept double-click to open BelviRel Form
            var doc = _component.OnPingDocument();
            if (doc != null)
            {
                var rawDescriptors = GhDocumentParameterWalker.Walk(doc);
                var schemaList = GHModifiersNamingConvention.ToSchemaList(rawDescriptors);
                _component.OpenFormWindow(doc, schemaList, _component.AutoBake, _component.Layer);
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDoubleClick(sender, e);
        }
    }
}
