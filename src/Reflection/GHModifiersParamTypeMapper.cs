/*
 * Classifies a Grasshopper parameter object into a ParameterType by its runtime type, and any type
 * not listed maps to Unknown.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using BelviRel.Grasshopper.Core.Model;
using System;

namespace BelviRel.Grasshopper.Plugin.Reflection;

public static class GHModifiersParamTypeMapper
{
    public static ParameterType Map(IGH_Param param)
    {
        // Null is rejected with an exception rather than mapped to Unknown.
        if (param is null)
        {
            throw new ArgumentNullException(nameof(param));
        }

        // Arms are tested top to bottom and the first matching type wins; sliders and plain number
        // params both become NumberSlider, while integer params become IntegerSlider.
        return param switch
        {
            GH_NumberSlider _ => ParameterType.NumberSlider,
            GH_BooleanToggle _ => ParameterType.Boolean,
            GH_Panel _ => ParameterType.String,
            Param_Number _ => ParameterType.NumberSlider,
            Param_Integer _ => ParameterType.IntegerSlider,
            Param_Point _ => ParameterType.Point,
            Param_Boolean _ => ParameterType.Boolean,
            Param_Colour _ => ParameterType.Color,
            Param_String _ => ParameterType.String,
            Param_Geometry _ => ParameterType.Geometry,
            _ => ParameterType.Unknown
        };
    }
}
