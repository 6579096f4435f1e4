/*
 * Two-value orientation enum: Horizontal is 0 and Vertical is 1.
 */
namespace TORVITRO
{
    public enum GGOrientation
    {
        Horizontal = 0,
        Vertical = 1,
    }
}
