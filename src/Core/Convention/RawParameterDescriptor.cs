/*
 * Holds one canvas parameter as immutable data for GHModifiersNamingConvention. Classify reads
 * ParamType and GroupNickname to pick a role, and a null GroupNickname gives None. ToSchemaList
 * copies NickName, GroupNickname, ParamType and RawDefaultValue into each ParameterSchema.
 */
using BelviRel.Grasshopper.Core.Model;

namespace BelviRel.Grasshopper.Core.Convention
{
    /// <summary>
    /// Pure-data description of one canvas parameter, as the document walker finds it.
    /// </summary>
    public sealed class RawParameterDescriptor
    {
        public RawParameterDescriptor(
            string componentNickname,
            ParameterType paramType,
            bool isInDefaultGroup,
            string groupNickname,
            bool isStandaloneInputParam,
            object rawDefaultValue)
        {
            // The componentNickname argument is stored as NickName, which ToSchemaList uses as the
            // form field's name.
            NickName = componentNickname;
            ParamType = paramType;
            IsInDefaultGroup = isInDefaultGroup;
            GroupNickname = groupNickname;
            IsStandaloneInputParam = isStandaloneInputParam;
            RawDefaultValue = rawDefaultValue;
        }

        public string NickName { get; }
        public ParameterType ParamType { get; }
        public bool IsInDefaultGroup { get; }
        public string GroupNickname { get; }
        public bool IsStandaloneInputParam { get; }
        public object RawDefaultValue { get; }
    }
}
