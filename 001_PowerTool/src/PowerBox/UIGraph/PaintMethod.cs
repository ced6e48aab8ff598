/*
 * Gives the fill choices for painting: none, solid or brush.
 */
namespace PowerBox.UIGraph;
public enum PaintMethod
{
	None,
	Solid,
	Brush
}
