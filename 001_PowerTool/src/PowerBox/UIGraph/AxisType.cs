/*
 * Lists the kinds of graph axis: time, power, current, voltage and marker.
 */
namespace PowerBox.UIGraph;
public enum AxisType
{
    Time,
    Power,
    Current,
    Voltage,
    Marker
}
