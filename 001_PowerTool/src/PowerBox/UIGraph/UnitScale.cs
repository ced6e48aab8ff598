/*
 * Scale factors whose numeric values are the multipliers 1, 1000 and 1000000.
 */
namespace PowerBox.UIGraph;
/********************************************************
** Scaling Factors.
********************************************************/
public enum UnitScale
{
    PreUnit = 1,
    MilUnit = 1000,
    MicUnit = 1000000,
}
