namespace PowerBox.UIGraph;
/// <summary>
/// Only two orders exist, and BackwardAxis is 0 and therefore the default.
/// </summary>
public enum ShowOrder
{
    /// <summary>
    /// The y axis that is furthest away from the viewer.
    /// </summary>
    BackwardAxis,
    /// <summary>
    /// The y axis that is closest to the viewer.
    /// </summary>
    ForwardAxis
}
