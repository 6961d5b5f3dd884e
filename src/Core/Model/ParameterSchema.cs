namespace BelviRel.Grasshopper.Core.Model
{
    /// <summary>
    /// One form input: the parameter's nickname, the group it sits in, its type and its raw
    /// default value.
    /// </summary>
    public sealed class ParameterSchema
    {
        public ParameterSchema(string name, string groupName, ParameterType type, object defaultValue)
        {
            Name = name;
            GroupName = groupName;
            Type = type;
            DefaultValue = defaultValue;
        }

        public string Name { get; }
        public string GroupName { get; }
        public ParameterType Type { get; }
        public object DefaultValue { get; }
    }
}
