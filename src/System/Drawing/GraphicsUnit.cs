/*
 * A minimal System.Drawing.GraphicsUnit that offers only Pixel, with value 0.
 */
namespace System.Drawing
{
    public enum GraphicsUnit
    {
        Pixel = 0,
    }
}
