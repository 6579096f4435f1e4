/*
 * Empty subclass of the Android graphics Matrix, adding no members.
 */
using Android.Graphics;

namespace TORVITRO
{
    public class GGMatrix : Matrix
    {
    }
}
