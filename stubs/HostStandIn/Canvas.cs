// Stand-in for Grasshopper's canvas, attributes and servers (the host program, which does not run
// here): objects are laid out as boxes from their pivots and drawn with GDI+, clicks at a canvas
// point reach the attributes under it, and the servers hold the documents and placeable types.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    /// <summary>
    /// An object's place on the canvas: a box laid out from its pivot. The wires into the object are
    /// drawn on the Wires channel, its body on the Objects channel.
    /// </summary>
    public class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        protected static readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 7.5f);

        public GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes GetTopLevel => ((GH_DocumentObject)(object)Owner).Parent?.Attributes ?? this;
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }

        public void PerformLayout() => Layout();

        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) => Render(canvas, graphics, channel);

        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(130, 32));

        protected virtual IEnumerable<string> BodyLines()
        {
            var values = Owner is IGH_Param param ? param.VolatileData.AllData(true).Take(1).Select(v => v.ToString()) : Enumerable.Empty<string>();
            return new[] { Owner.NickName }.Concat(values);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires)
            {
                var inputs = Owner is IGH_Component component ? component.Params.Input : Owner is IGH_Param param ? new List<IGH_Param> { param } : new List<IGH_Param>();
                foreach (var source in inputs.SelectMany(p => p.Sources))
                {
                    var from = source.Attributes.GetTopLevel.Bounds;
                    graphics.DrawLine(Pens.DimGray, from.Right, from.Top + from.Height / 2, Bounds.Left, Bounds.Top + Bounds.Height / 2);
                }
            }
            else if (channel == GH_CanvasChannel.Objects)
            {
                var locked = Owner is IGH_ActiveObject active && active.Locked;
                graphics.FillRectangle(locked ? Brushes.Gainsboro : Brushes.LightGray, Bounds);
                graphics.DrawRectangle(Pens.Black, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
                graphics.DrawString(string.Join("\n", BodyLines()), TextFont, Brushes.Black, Bounds.X + 4, Bounds.Y + 4);
            }
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;

        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    public class GH_PanelAttributes : GH_Attributes<GH_Panel>
    {
        public GH_PanelAttributes(GH_Panel owner) : base(owner) { }

        /// <summary>A panel keeps the size it was given.</summary>
        protected override void Layout() => Bounds = new RectangleF(Pivot, Bounds.Size.IsEmpty ? new SizeF(160, 60) : Bounds.Size);

        protected override IEnumerable<string> BodyLines() => new[] { Owner.NickName, Owner.UserText };
    }

    public class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        public GH_GroupAttributes(GH_Group owner) : base(owner) { }

        /// <summary>The group's box encloses the boxes of its members.</summary>
        protected override void Layout()
        {
            var members = Owner.OnPingDocument()?.Objects.Where(o => Owner.ObjectIDs.Contains(o.InstanceGuid)).ToList();
            if (members == null || members.Count == 0) return;
            members.ForEach(m => m.Attributes.PerformLayout());
            var box = members.Select(m => m.Attributes.Bounds).Aggregate(RectangleF.Union);
            box.Inflate(8, 8);
            Bounds = new RectangleF(box.X, box.Y - 14, box.Width, box.Height + 14);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            using (var brush = new SolidBrush(Owner.Colour)) graphics.FillRectangle(brush, Bounds);
            graphics.DrawString(Owner.NickName, TextFont, Brushes.Black, Bounds.X + 4, Bounds.Y + 2);
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>A component's box: its name above, its inputs on the left and its outputs on the right.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            int rows = Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count);
            Bounds = new RectangleF(Pivot, new SizeF(150, 22 + 14 * rows));
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;
            for (int i = 0; i < Owner.Params.Input.Count; i++)
                graphics.DrawString(Owner.Params.Input[i].NickName, TextFont, Brushes.Black, Bounds.X + 4, Bounds.Y + 20 + 14 * i);
            for (int i = 0; i < Owner.Params.Output.Count; i++)
                graphics.DrawString(Owner.Params.Output[i].NickName, TextFont, Brushes.Black, Bounds.X + Bounds.Width / 2 + 4, Bounds.Y + 20 + 14 * i);
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>
    /// This stub's event carries only the canvas point; Grasshopper's GH_CanvasMouseEvent also
    /// carries the mouse button and the control location, so handlers here cannot test which button
    /// was pressed.
    /// </summary>
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(PointF canvasLocation) { CanvasLocation = canvasLocation; }

        public PointF CanvasLocation { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    /// <summary>
    /// This stub has only Wires and Objects, while Grasshopper's channel enum also includes Groups
    /// and Overlay, so here groups are painted on the Objects channel and kept beneath other
    /// objects by the ordering in Paint.
    /// </summary>
    public enum GH_CanvasChannel { Wires, Objects }

    /// <summary>
    /// Only Ignore and Handled exist in this stub; Grasshopper also has Capture and Release,
    /// through which an object keeps or gives up the mouse across later events.
    /// </summary>
    public enum GH_ObjectResponse { Ignore, Handled }

    /// <summary>
    /// Shows a document: paints the wires, then the objects (groups beneath the rest), and hands a
    /// click or double-click at a canvas point to the attributes under it, topmost first.
    /// </summary>
    public class GH_Canvas
    {
        public GH_Document Document { get; set; }

        public void Paint(Graphics graphics)
        {
            var objects = Document.Objects.OrderBy(o => o is GH_Group ? 0 : 1).ToList();
            objects.ForEach(o => o.Attributes.PerformLayout());
            foreach (var channel in new[] { GH_CanvasChannel.Wires, GH_CanvasChannel.Objects })
                objects.ForEach(o => o.Attributes.RenderToCanvas(this, graphics, channel));
        }

        public GH_ObjectResponse MouseDown(PointF location) => Respond(location, (a, e) => a.RespondToMouseDown(this, e));

        public GH_ObjectResponse MouseDoubleClick(PointF location) => Respond(location, (a, e) => a.RespondToMouseDoubleClick(this, e));

        private GH_ObjectResponse Respond(PointF location, Func<IGH_Attributes, GH_CanvasMouseEvent, GH_ObjectResponse> respond)
        {
            foreach (var obj in Document.Objects.Reverse())
            {
                obj.Attributes.PerformLayout();
                if (obj.Attributes.Bounds.Contains(location) && respond(obj.Attributes, new GH_CanvasMouseEvent(location)) == GH_ObjectResponse.Handled)
                    return GH_ObjectResponse.Handled;
            }
            return GH_ObjectResponse.Ignore;
        }
    }
}

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_InstanceDescription
    {
        string Name { get; }
        string NickName { get; }
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        IGH_DocumentObject CreateInstance();
    }

    internal sealed class GH_ObjectProxy : IGH_ObjectProxy, IGH_InstanceDescription
    {
        public GH_ObjectProxy(Type type)
        {
            Type = type;
            var sample = CreateInstance();
            Name = sample.Name;
            NickName = sample.NickName;
        }

        public string Name { get; }
        public string NickName { get; }
        public IGH_InstanceDescription Desc => this;
        public Type Type { get; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    /// <summary>Every placeable type the host has loaded.</summary>
    public class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();

        public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();

        /// <summary>
        /// Loads an assembly as the host does: creates each GH_AssemblyInfo subclass and registers
        /// each placeable type once.
        /// </summary>
        public void LoadAssembly(Assembly assembly)
        {
            // A type is skipped when a proxy for the same Type is already registered, whereas
            // Grasshopper tells component proxies apart by their ComponentGuid.
            foreach (var type in assembly.GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                if (typeof(GH_AssemblyInfo).IsAssignableFrom(type))
                    Activator.CreateInstance(type);
                else if (typeof(IGH_DocumentObject).IsAssignableFrom(type) && !_proxies.OfType<GH_ObjectProxy>().Any(p => p.Type == type))
                    _proxies.Add(new GH_ObjectProxy(type));
            }
        }
    }
}
