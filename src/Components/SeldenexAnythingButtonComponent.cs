/*
 * Adds a canvas component whose body carries a drawn push button. Its action runs either when the
 * button is clicked or when the Trigger input turns true in a solve. The attributes class lays
 * out and paints the button and passes clicks inside it to ExecuteAction. ExecuteAction records a
 * status line, sets a fired flag, and either starts a full document solve or expires this
 * component. SolveInstance stores the latest action name and payload, outputs the flag and status,
 * and then clears the flag, so Fired reads true for one solve after each firing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using BelviRel.Grasshopper.Plugin.Telemetry;

namespace BelviRel.Grasshopper.Plugin.Components
{
    /// <summary>
    /// Interactive canvas button action component.
    /// Can be fired by left-clicking the canvas button or by triggering its toggle input param.
    /// Acts as a central one-click execution leaf in high-visibility definitions.
    /// </summary>
    public class SeldenexAnythingButtonComponent : GH_Component
    {
        /// <summary>
        /// One icon bitmap is shared by every instance and built the first time Icon is read.
        /// </summary>
        private static Bitmap _cachedIcon;
        /// <summary>
        /// Set by ExecuteAction and cleared at the end of the next SolveInstance, which turns each
        /// firing into a one-solve pulse on the Fired output.
        /// </summary>
        private bool _justFired;
        /// <summary>
        /// The Trigger value of the previous solve, so only a change from false to true fires.
        /// </summary>
        private bool _lastTrigger;
        private object _cachedPayload;
        /// <summary>
        /// Text sent to the Status output; it stays Ready until the first firing.
        /// </summary>
        private string _status = "Ready";
        /// <summary>
        /// Holds the last Action input, so a click before any solve uses Solve.
        /// </summary>
        private string _currentAction = "Solve";

        public SeldenexAnythingButtonComponent()
            : base("BelviRel AnythingButton", "AnythingBtn",
                "Interactive one-click action runner and MCP pipeline trigger on the Grasshopper canvas.",
                "BelviRel", "Actions")
        {
        }

        /// <summary>
        /// Grasshopper recognises this component type in saved definitions by this id, so the id
        /// has to stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e0006151-6152-4a0e-9cf4-498000006162");

        public override void CreateAttributes()
        {
            m_attributes = new SeldenexAnythingButtonAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Label", "Lbl", "Display label text on the canvas button.", GH_ParamAccess.item, "Run");
            pManager.AddTextParameter("Action", "Act", "Action type (Solve, Bake, ARVR, MCP, Pulse).", GH_ParamAccess.item, "Solve");
            pManager.AddGenericParameter("Payload", "Data", "Optional geometry or data to pass into action.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Trigger", "Trig", "Optional wire-based boolean trigger pulse.", GH_ParamAccess.item, false);

            // Every input is optional, so an unwired component still solves with the defaults Run,
            // Solve, no payload and false.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Fired", "Out", "Boolean pulse indicating the action was executed.", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Stat", "Execution status message and timestamp.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Result", "Res", "Action result or passthrough payload.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string label = "Run";
            string action = "Solve";
            object payload = null;
            bool trigger = false;

            // Inputs without data leave the local defaults in place.
            DA.GetData(0, ref label);
            DA.GetData(1, ref action);
            DA.GetData(2, ref payload);
            DA.GetData(3, ref trigger);

            _currentAction = action;
            _cachedPayload = payload;

            // A true Trigger fires only when it was false in the previous solve and no firing is
            // waiting to be reported, so a Trigger that stays true fires once and not on every solve.
            if (trigger && !_lastTrigger && !_justFired)
            {
                ExecuteAction();
            }
            _lastTrigger = trigger;

            DA.SetData(0, _justFired);
            DA.SetData(1, _status);
            // Without a payload the Result output is left empty.
            if (payload != null)
            {
                DA.SetData(2, payload);
            }

            if (_justFired)
            {
                _justFired = false; // register as a pulse
            }
        }

        /// <summary>
        /// Public so that the canvas attributes can call it on a click. Errors do not propagate:
        /// the message goes into the status text and is reported, so a failing action cannot escape
        /// into the mouse handler.
        /// </summary>
        public void ExecuteAction()
        {
            try
            {
                _justFired = true;
                _status = $"Executed '{_currentAction}' at {DateTime.Now:HH:mm:ss}";

                // Trigger resolution of output parameters by firing a new solution on doc level
                var doc = OnPingDocument();
                if (doc != null)
                {
                    // The name is trimmed and lowercased, so " Solve " and RECOMPUTE both start a
                    // full solve. Every other name only expires this component, and without an
                    // owning document only the flag and status change.
                    var act = _currentAction.Trim().ToLowerInvariant();
                    if (act == "solve" || act == "recompute")
                    {
                        doc.NewSolution(true); // real full solve run
                    }
                    else
                    {
                        // Expire solution only
                        this.ExpireSolution(true);
                    }
                }

                UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.AnythingButtonFired", "ok");
            }
            catch (Exception ex)
            {
                _status = "Error: " + ex.Message;
                ErrorDumpClient.SendError(ex, "SeldenexAnythingButtonComponent.ExecuteAction", false, null);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                    _cachedIcon = CreateIcon();
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Draws three circles on a dark 24 by 24 square, a red disc, a lighter ring and a white
        /// dot, all centred at (12, 12): 4 + 16/2, 6 + 12/2 and 9 + 6/2. Returning inside the using
        /// blocks disposes the pens, brushes and graphics but keeps the bitmap.
        /// </summary>
        private static Bitmap CreateIcon()
        {
            var bitmap = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.FromArgb(15, 23, 42)); // BelviRel Midnight Slate
                // Draw a clean red push-button with light edge highlight
                using (var redBrush = new SolidBrush(Color.FromArgb(239, 68, 68)))
                {
                    g.FillEllipse(redBrush, 4, 4, 16, 16);
                    using (var edgePen = new Pen(Color.FromArgb(254, 202, 202), 1.5f))
                    {
                        g.DrawEllipse(edgePen, 6, 6, 12, 12);
                        using (var whiteBrush = new SolidBrush(Color.White))
                        {
                            g.FillEllipse(whiteBrush, 9, 9, 6, 6);
                            return bitmap;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Custom Grasshopper component attributes drawing a clickable button in the component body.
    /// </summary>
    public class SeldenexAnythingButtonAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Button rectangle in canvas coordinates. Layout recalculates it, and both painting and
        /// click hit-testing use it.
        /// </summary>
        private RectangleF _buttonBounds;

        public SeldenexAnythingButtonAttributes(SeldenexAnythingButtonComponent component)
            : base(component)
        {
        }

        protected override void Layout()
        {
            base.Layout();

            // Increase node width/height to accommodate button
            var bounds = Bounds;
            // The body grows by 26 units. The 20-unit button sits 4 above the new bottom and 6 in
            // from each side, so a body 100 wide gets a button 88 wide.
            bounds.Height += 26; // Add button height
            Bounds = bounds;

            // Layout the canvas drawn button rectangle at the bottom center
            _buttonBounds = new RectangleF(
                Bounds.X + 6,
                Bounds.Bottom - 24,
                Bounds.Width - 12,
                20);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            // The base draws every channel as usual; the button itself is painted over the body
            // during the Objects pass.
            if (channel != GH_CanvasChannel.Objects)
                return;

            var slateColor = Color.FromArgb(30, 41, 59);
            var electricBlue = Color.FromArgb(56, 189, 248);

            using (var path = RoundedRect(_buttonBounds, 4))
            {
                using (var bgBrush = new SolidBrush(slateColor))
                {
                    using (var borderPen = new Pen(electricBlue, 1.5f))
                    {
                        graphics.FillPath(bgBrush, path);
                        graphics.DrawPath(borderPen, path);

                        using (var textBrush = new SolidBrush(Color.White))
                        using (var font = new Font(FontFamily.GenericSansSerif, 7.5f, FontStyle.Bold))
                        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            graphics.DrawString("▶ PRESS", font, textBrush, _buttonBounds, format);
                        }
                    }
                }
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A press inside the button fires the action and returns Handled, so the canvas treats
            // the event as consumed. Presses elsewhere get the standard component handling.
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                if (Owner is SeldenexAnythingButtonComponent comp)
                {
                    comp.ExecuteAction();
                }
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Double-clicks inside the button fire the action as well and are consumed, so the
            // base double-click handling never runs for the button area.
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                if (Owner is SeldenexAnythingButtonComponent comp)
                {
                    comp.ExecuteAction();
                }
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDoubleClick(sender, e);
        }

        /// <summary>
        /// Builds the outline by moving one 2r by 2r arc box to each corner in turn and letting
        /// CloseFigure add the straight edges; a radius of 4 uses 8 by 8 boxes. A radius of zero or
        /// less gives a plain rectangle.
        /// </summary>
        private static GraphicsPath RoundedRect(RectangleF bounds, float radius)
        {
            var diameter = radius * 2;
            var size = new SizeF(diameter, diameter);
            var arc = new RectangleF(bounds.Location, size);
            var path = new GraphicsPath();

            if (radius <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // GDI+ measures angles clockwise from the positive X axis in screen space, so 180 to
            // 270 is the top-left corner, followed by top-right, bottom-right and bottom-left.
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }
    }
}
