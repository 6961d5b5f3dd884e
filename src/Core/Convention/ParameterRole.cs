namespace BelviRel.Grasshopper.Core.Convention
{
    /// <summary>
    /// The part a parameter plays under the Inputs/Outputs group convention.
    /// </summary>
    public enum ParameterRole
    {
        None,
        InputGeometry,
        InputNonGeometry,
        Output,
        OutputNonGeometry
    }
}
