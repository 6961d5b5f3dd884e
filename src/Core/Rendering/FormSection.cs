/*
 * Pairs a group name with its fields; FormModel builds one per GroupBy key, so GroupName is null
 * for schemas without a group.
 */
using System.Collections.Generic;

namespace BelviRel.Grasshopper.Core.Rendering
{
    /// <summary>
    /// The fields of one parameter group.
    /// </summary>
    public sealed class FormSection
    {
        public FormSection(string groupName, IReadOnlyList<FormField> fields)
        {
            GroupName = groupName;
            Fields = fields;
        }

        public string GroupName { get; }
        public IReadOnlyList<FormField> Fields { get; }
    }
}
