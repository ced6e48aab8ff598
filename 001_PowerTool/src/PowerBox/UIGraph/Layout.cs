/*
 * Gives three placement options for a visualization: top, center and bottom.
 */
namespace PowerBox.UIGraph;
/********************************************************
** Visualization strategy layout.
********************************************************/
public enum Layout
{
	Top,
	Center,
	Bottom
}
