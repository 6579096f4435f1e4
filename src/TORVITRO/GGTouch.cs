/*
 * Holds one touch sample: its id, current and previous position, and whether it is the touch's
 * down or up event.
 */
using System;
using System.Drawing;

namespace TORVITRO
{    
    public class GGTouch
    {
        public Int32 Id { get; set; }
        public Single X { get; set; }
        public Single Y { get; set; }
        public PointF XY { get { return new PointF(X, Y); } }

        public Single PrevX { get; set; }
        public Single PrevY { get; set; }
        public PointF PrevXY { get { return new PointF(PrevX, PrevY); } }

        public Boolean IsDown { get; set; }
        public Boolean IsUp { get; set; }
        /// <summary>
        /// This is true for the down or up sample and false for a move in between.
        /// </summary>
        public Boolean IsDownOrUp { get { return IsDown || IsUp; } }

        public override string ToString()
        {
            return String.Format("[Touch: Id={0}, X={1}, Y={2}, PrevX={3}, PrevY={4}, IsDown={5}, IsUp={6}]", Id, X, Y, PrevX, PrevY, IsDown, IsUp);
        }
    }
}
