using System;
using BelviRel.Grasshopper.Core.Model;

namespace BelviRel.Grasshopper.Core.Rendering
{
    /// <summary>
    /// One editable form value. Until a value is set it reads as the schema's default.
    /// </summary>
    public sealed class FormField
    {
        private readonly ParameterSchema _schema;
        private object _value;
        private bool _hasValue;

        public FormField(ParameterSchema schema)
        {
            _schema = schema;
        }

        public event Action<FormField> ValueChanged;

        public string Name => _schema.Name;
        public ParameterType Type => _schema.Type;
        public object EffectiveValue => _hasValue ? _value : _schema.DefaultValue;

        public void SetValue(object value)
        {
            _value = value;
            _hasValue = true;
            ValueChanged?.Invoke(this);
        }
    }
}
