/*
 * Keeps its first subview inside the visible area while pinch and pan gestures scale and move it.
 * Each gesture step, as well as changes to ContentSize, CurrentScale or the view's own size, goes
 * through OnTransform, which multiplies the scale, clamps it between fitting the whole content and
 * 1, then clamps the centre so the content never leaves a gap while larger than the view and stays
 * centred while smaller.
 */
using System;
using System.Drawing;
using System.Linq;
using TORVITRO;

namespace PelraNia {
    public class SNZoomableView: SNZoomControl {
        public SizeF ContentSize {
            get { return contentSize; }
            set {
                contentSize = value;
                OnTransform(SizeF.Empty, 1);
            }
        }

        public float CurrentScale {
            get { return currentScale; }
            set {
                currentScale = value;
                OnTransform(SizeF.Empty, 1);
            }
        }
        
        SizeF contentSize = new SizeF(1024, 768);
        float currentScale = 0.1f;
        PointF currentShift = PointF.Empty;
        
        /// <summary>
        /// The base is given no callback and the inherited onTransform field is set afterwards to
        /// OnTransform, so the gestures handled by the base arrive here.
        /// </summary>
        public SNZoomableView(float width, float height): base(width, height, (Action<SizeF, float>)null, null) {
            onTransform = new Action<SizeF, float>(OnTransform);
            SizeChanged += SNZoomableView_SizeChanged;
        }

        void SNZoomableView_SizeChanged(object sender, EventArgs e) {
            OnTransform(SizeF.Empty, 1);
        }
        
        /// <summary>
        /// Empty shift with scale 1 re-applies the limits without moving. For example, with a
        /// 1000x800 view and 2040x1040 content the minimum scale is 1000/2040, about 0.49, so
        /// CurrentScale = 0 becomes 0.49 and both centre bounds collapse to (500, 400). At scale 1
        /// the X bound widens to -20 through 1020, keeping the 2040-wide content covering the view.
        /// </summary>
        void OnTransform(SizeF shift, float scale) {
            var view = SubViews.FirstOrDefault();
            if(view == null) return;
            // An empty content size takes the subview's current size instead of dividing by zero.
            if(contentSize.IsEmpty) contentSize = view.Size;

            currentScale *= scale;
            var minScale = GGUtils.Min(Size.Width / contentSize.Width, Size.Height / contentSize.Height);
            currentScale = GGUtils.Min(GGUtils.Max(currentScale, minScale), 1.0f);

            
            currentShift += shift;
            var viewCenterX = Size.Width / 2;
            var minCenterX = GGUtils.Min(
                viewCenterX,
                Size.Width - contentSize.Width * currentScale / 2);
            var maxCenterX = GGUtils.Max(
                viewCenterX,
                contentSize.Width * currentScale / 2);

            var viewCenterY = Size.Height / 2;
            var minCenterY = GGUtils.Min(
                viewCenterY,
                Size.Height - contentSize.Height * currentScale / 2);
            var maxCenterY = GGUtils.Max(
                viewCenterY,
                contentSize.Height * currentScale / 2);

            currentShift = new PointF(
                GGUtils.Clamp(currentShift.X, minCenterX, maxCenterX),
                GGUtils.Clamp(currentShift.Y, minCenterY, maxCenterY)
            );
            
            view.Size = contentSize.Multiply(currentScale);
            view.Center = currentShift;
        }
    }
}
