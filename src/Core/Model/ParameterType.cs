namespace BelviRel.Grasshopper.Core.Model
{
    /// <summary>
    /// The kind of value a Grasshopper parameter carries. The reflection mapper and the form
    /// control factory name some kinds differently; each such pair is one value.
    /// </summary>
    public enum ParameterType
    {
        Unsupported,
        Unknown = Unsupported,
        Number,
        NumberSlider = Number,
        Integer,
        IntegerSlider = Integer,
        Text,
        String = Text,
        Boolean,
        Color,
        Enum,
        Point,
        Geometry
    }
}
