using System.Collections.Generic;
using System.Linq;
using BelviRel.Grasshopper.Core.Model;

namespace BelviRel.Grasshopper.Core.Rendering
{
    /// <summary>
    /// The form's data: one section per group name, in first-seen order, one field per schema.
    /// </summary>
    public sealed class FormModel
    {
        public FormModel(IEnumerable<ParameterSchema> schemas)
        {
            Sections = schemas
                .GroupBy(s => s.GroupName)
                .Select(g => new FormSection(g.Key, g.Select(s => new FormField(s)).ToList()))
                .ToList();
        }

        public IReadOnlyList<FormSection> Sections { get; }

        /// <summary>
        /// Maps each field's name to its effective value.
        /// </summary>
        public IReadOnlyDictionary<string, object> GetValues()
        {
            var values = new Dictionary<string, object>();
            foreach (var field in Sections.SelectMany(s => s.Fields))
            {
                values[field.Name] = field.EffectiveValue;
            }
            return values;
        }
    }
}
