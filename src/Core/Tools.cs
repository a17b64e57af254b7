namespace ChurchGlass.Core
{
    /// <summary>
    /// The three glass cutters; prefab names and text keys are the lower-cased member names.
    /// </summary>
    public enum CutTool
    {
        Straight,
        Compass,
        Template,
    }

    /// <summary>
    /// Window outlines the template cutter lays on the glass; Glazing.NextTemplate wraps by value.
    /// </summary>
    public enum WindowTemplate
    {
        RoundArch,
        PointedArch,
        Oculus,
        Rose,
        Border,
        Cross,
    }
}
