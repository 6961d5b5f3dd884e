using System;
using System.Collections.Generic;
using System.Linq;
using BelviRel.Grasshopper.Core.Model;

namespace BelviRel.Grasshopper.Core.Convention
{
    /// <summary>
    /// The Inputs/Outputs group convention: a parameter whose group nickname starts with "Input"
    /// is an input, one whose group nickname starts with "Output" is an output (trimmed, any
    /// letter case), and geometry and points are told apart from every other type.
    /// </summary>
    public static class GHModifiersNamingConvention
    {
        public static ParameterRole Classify(RawParameterDescriptor descriptor)
        {
            bool geometry = descriptor.ParamType == ParameterType.Geometry || descriptor.ParamType == ParameterType.Point;
            if (GroupStartsWith(descriptor, "Input"))
            {
                return geometry ? ParameterRole.InputGeometry : ParameterRole.InputNonGeometry;
            }
            if (GroupStartsWith(descriptor, "Output"))
            {
                return geometry ? ParameterRole.Output : ParameterRole.OutputNonGeometry;
            }
            return ParameterRole.None;
        }

        public static bool IsGeometryPipeOutput(RawParameterDescriptor descriptor)
        {
            return Classify(descriptor) == ParameterRole.Output;
        }

        /// <summary>
        /// One schema per input parameter, in walk order; a point shows as geometry.
        /// </summary>
        public static IReadOnlyList<ParameterSchema> ToSchemaList(IEnumerable<RawParameterDescriptor> descriptors)
        {
            return descriptors
                .Where(d => Classify(d) is ParameterRole.InputGeometry or ParameterRole.InputNonGeometry)
                .Select(d => new ParameterSchema(
                    d.NickName,
                    d.GroupNickname,
                    d.ParamType == ParameterType.Point ? ParameterType.Geometry : d.ParamType,
                    d.RawDefaultValue))
                .ToList();
        }

        private static bool GroupStartsWith(RawParameterDescriptor descriptor, string prefix)
        {
            return descriptor.GroupNickname != null
                && descriptor.GroupNickname.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
