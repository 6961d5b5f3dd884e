using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using BelviRel.Grasshopper.Core.Convention;

namespace BelviRel.Grasshopper.Plugin.Reflection
{
    /// <summary>
    /// Walks the active Grasshopper definition and produces a flat list of
    /// <see cref="RawParameterDescriptor"/>s ready to feed into
    /// <see cref="GHModifiersNamingConvention"/>.
    ///
    /// <para>
    /// This is the IO/adapter boundary: it calls the GH SDK and converts
    /// <see cref="IGH_Param"/> + GroupObject membership into pure-data
    /// descriptors. The resolver and downstream UI builders only see
    /// descriptors, never live GH objects, so they remain unit-testable
    /// without a Rhino/GH host process.
    /// </para>
    /// </summary>
    public static class GhDocumentParameterWalker
    {
        /// <summary>
        /// Walks all <see cref="IGH_Param"/> objects in the given document and
        /// emits one descriptor per param, tagged with the actual GH group nickname
        /// (or null if the param isn't in any group).
        /// </summary>
        public static IReadOnlyList<RawParameterDescriptor> Walk(GH_Document document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            // Build a quick lookup of: param guid -> group nickname (first group wins).
            var groupMembership = BuildGroupMembershipLookup(document);

            var descriptors = new List<RawParameterDescriptor>();
            foreach (var obj in document.Objects)
            {
                if (!(obj is IGH_Param param))
                {
                    continue;
                }

                bool isInGroup = groupMembership.TryGetValue(param.InstanceGuid, out string groupNickname);

                descriptors.Add(new RawParameterDescriptor(
                    componentNickname: param.NickName,
                    paramType: GHModifiersParamTypeMapper.Map(param),
                    isInDefaultGroup: !isInGroup,
                    groupNickname: isInGroup ? groupNickname : null,
                    isStandaloneInputParam: param.SourceCount == 0,
                    rawDefaultValue: TryGetDefaultValue(param)));
            }

            return descriptors;
        }

        /// <summary>
        /// Returns a map of [contained GH object GUID] → [containing group's
        /// nickname]. If two groups contain the same object, the first one
        /// encountered wins.
        /// </summary>
        private static Dictionary<Guid, string> BuildGroupMembershipLookup(GH_Document document)
        {
            var lookup = new Dictionary<Guid, string>();
            foreach (var obj in document.Objects)
            {
                if (!(obj is GH_Group group))
                {
                    continue;
                }

                foreach (var memberGuid in group.ObjectIDs)
                {
                    if (!lookup.ContainsKey(memberGuid))
                    {
                        lookup[memberGuid] = group.NickName;
                    }
                }
            }
            return lookup;
        }

        /// <summary>
        /// Default-value retrieval varies by GH param type and is not performed;
        /// FormField.EffectiveValue stays null until the user edits.
        /// </summary>
        private static object TryGetDefaultValue(IGH_Param param)
        {
            return null;
        }
    }
}
