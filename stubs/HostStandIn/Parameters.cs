// Stand-in for Grasshopper's parameters and special objects (the host program, which does not run
// here): each type the plug-in's mapper tells apart, the slider, toggle, panel and group.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Attributes;
using Rhino;
using Rhino.DocObjects;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param { public Param_Number() : base("Number", "Num", "Number") { } }

    public class Param_Integer : GH_Param { public Param_Integer() : base("Integer", "Int", "Integer") { } }

    public class Param_Point : GH_Param { public Param_Point() : base("Point", "Pt", "Point") { } }

    public class Param_Boolean : GH_Param { public Param_Boolean() : base("Boolean", "Bool", "Boolean") { } }

    public class Param_Colour : GH_Param { public Param_Colour() : base("Colour", "Col", "Colour") { } }

    public class Param_String : GH_Param { public Param_String() : base("Text", "Txt", "Text") { } }

    public class Param_GenericObject : GH_Param { public Param_GenericObject() : base("Generic Data", "Data", "Generic Data") { } }

    /// <summary>Holds geometry and bakes it: each baked item adds its id.</summary>
    public class Param_Geometry : GH_Param, IGH_BakeAwareObject
    {
        public Param_Geometry() : base("Geometry", "Geo", "Geometry") { }

        public bool IsBakeCapable => VolatileData.DataCount > 0;

        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var goo in VolatileData.AllData(true))
            {
                if (goo is IGH_BakeAwareData data && data.BakeGeometry(doc, att, out var id)) obj_ids.Add(id);
            }
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A slider: its value stays in its range and is rounded to its decimals (none for Integer).</summary>
    public class GH_NumberSlider : GH_Param
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Number") { }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue { get; private set; }

        public bool SetSliderValue(decimal value)
        {
            value = Math.Min(Slider.Maximum, Math.Max(Slider.Minimum, value));
            CurrentValue = Math.Round(value, Slider.Type == GH_SliderAccuracy.Integer ? 0 : Slider.DecimalPlaces);
            return true;
        }

        protected override IEnumerable<object> LocalData => new object[] { (double)CurrentValue };
    }

    public class GH_BooleanToggle : GH_Param
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean") { }

        public bool Value { get; set; }

        protected override IEnumerable<object> LocalData => new object[] { Value };
    }

    public class GH_Panel : GH_Param
    {
        public GH_Panel() : base("Panel", "Panel", "Text") { }

        public string UserText { get; set; } = string.Empty;

        public void SetUserText(string text) => UserText = text;

        protected override IEnumerable<object> LocalData => new object[] { UserText };

        public override void CreateAttributes() => m_attributes = new GH_PanelAttributes(this);
    }

    /// <summary>A group: the ids of the objects it holds; its box encloses them.</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "Group", "Params", "Util") { }

        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(120, 170, 170, 170);

        public void AddObject(Guid id) => ObjectIDs.Add(id);

        public void ExpireCaches() => Attributes.PerformLayout();

        public override void CreateAttributes() => m_attributes = new GH_GroupAttributes(this);
    }
}

namespace Grasshopper.GUI.Base
{
    /// <summary>
    /// Grasshopper's own enum also has Even and Odd accuracies; this stub has only Float and
    /// Integer, so SetSliderValue rounds every non-Integer slider to its decimal places.
    /// </summary>
    public enum GH_SliderAccuracy { Float, Integer }

    public class GH_SliderBase
    {
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
        public int DecimalPlaces { get; set; } = 2;
        public decimal Minimum { get; set; } = 0;
        public decimal Maximum { get; set; } = 10;
    }
}
