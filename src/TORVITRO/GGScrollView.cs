/*
 * Wraps an Android ScrollView or HorizontalScrollView, chosen by orientation, around one
 * FrameLayout that holds the scrolled content. Children go into that FrameLayout through a
 * collection that allows one child only. Scroll positions are converted between native pixels and
 * view units using GGDirector's density. Each native scroll change is raised as ScrollChanged with
 * the new offset in units.
 */
using System;
using System.Drawing;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace TORVITRO
{
    public class GGScrollView : GGView
    {
        public GGOrientation Orientation { get; private set; }

        /// <summary>
        /// Limits the content to a single child and places that child at the origin of the
        /// FrameLayout.
        /// </summary>
        private class ViewCollection : GGViewCollection
        {
            public ViewCollection(GGView parent, FrameLayout owner) : base(parent, owner)
            {
            }

            public override void Add(GGView item)
            {                
                // A second Add or Insert throws before the base collection is touched.
                if (_collection.Count != 0) throw new Exception("GGScrollView cannot contains more than one child");
                base.Add(item);
                item.SetPosition(0, 0);
            }

            public override void Insert(int index, GGView item)
            {                         
                if (_collection.Count != 0) throw new Exception("GGScrollView cannot contains more than one child");
                base.Insert(index, item);
                item.SetPosition(0, 0);
            }
        }

        /// <summary>
        /// The default is a vertical scroller 101 by 101 units.
        /// </summary>
        public GGScrollView()
            : this(101, 101)
        {
        }

        public GGScrollView(float width, float height)
            : this(GGOrientation.Vertical, width, height)
        {
        }

        /// <summary>
        /// In a vertical scroller the child takes the view's width and its own measured height for
        /// that width, and that height sets how far the content can scroll. A horizontal scroller
        /// does the reverse, taking the view's height and a measured width.
        /// </summary>
        protected override void ResizeSubViews(float newWidth, float newHeight, float oldWidth, float oldHeight)
        {
            foreach (var subView in SubViews)
            {
                subView.SetPosition(0, 0);

                if (Orientation == GGOrientation.Vertical)
                {                    
                   subView.SetSize(newWidth, subView.MeasureHeight(newWidth));
                }
                else if (Orientation == GGOrientation.Horizontal)
                {                    
                   subView.SetSize(subView.MeasureWidth(newHeight), newHeight);
                }                
            }
        }

        /// <summary>
        /// The offset is in units, not pixels. Reads and writes go through the delegates the main
        /// constructor builds for the chosen orientation.
        /// </summary>
        public PointF ContentOffset
        {
            get
            {
                return _getContentOffset();
            }

            set
            {
                _setContentOffset(value);
            }
        }

        public event EventHandler<PointF> ScrollChanged;

        public class TheVerticalScrollView : ScrollView
        {
            private GGScrollView _owner;
            
            public TheVerticalScrollView(GGScrollView owner, Context context) : base(context)
            {
                _owner = owner;
            }
                         
            /// <summary>
            /// A jump to (0,0) from a vertical offset above 75 pixels is undone. The view scrolls
            /// back to the old offset, and the owner is told the old position instead of the
            /// origin.
            /// </summary>
            protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
            {
                // Pixels are divided by the density before the owner sees them, so t = 300 at
                // density 2 is reported as 150.
                var den = GGDirector.Instance.Density;

                if (l == 0 && t==0 && oldt > 75)
                {
                    GGDebug.Trace(l,t,oldl,oldt,"!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    ScrollTo(oldl, oldt);
                    _owner.OnScrollChanged(oldl/den, oldt/den, oldl/den, oldt/den);
                }
                else
                {
                    _owner.OnScrollChanged(l/den, t/den, oldl/den, oldt/den);
                }

                base.OnScrollChanged(l, t, oldl, oldt);                                
            }

            /// <summary>
            /// If the native measure throws, the error is logged and asserted. The measured size
            /// then falls back to the owner's size in pixels, so 100 by 40 units at density 1.5
            /// gives 150 by 60.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                try
                {                    
                    base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
               }
                catch (Exception e)
                {
                    GGDebug.LogException(e);
                    GGDebug.Assert(false, null);

                    GGDebug.Trace(widthMeasureSpec, heightMeasureSpec, "->", _owner.Size);

                    var density = GGDirector.Instance.Density;
                    this.SetMeasuredDimension((int)(_owner.Size.Width * density), (int)(_owner.Size.Height * density));
                }                
            }
        }

        public class TheHorizontalScrollView : HorizontalScrollView
        {
            private GGScrollView _owner;

            public TheHorizontalScrollView(GGScrollView owner, Context context) : base(context)
            {
                _owner = owner;
            }

            protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
            {
                base.OnScrollChanged(l, t, oldl, oldt);
                var den = GGDirector.Instance.Density;
                _owner.OnScrollChanged(l / den, t / den, oldl / den, oldt / den);
            }

            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                try
                {                    
                   base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
                }
                catch (Exception e)
                {
                    GGDebug.LogException(e);
                    GGDebug.Assert(false, null);

                    // Before falling back, the code walks the owner's whole subtree breadth first
                    // and traces each view's type and native layout parameters.
                    var queue = new System.Collections.Generic.Queue<GGView>();
                    queue.Enqueue(_owner);
                    while (queue.Count > 0)
                    {
                        var view = queue.Dequeue();
                        foreach (var subView in view.SubViews)
                            queue.Enqueue(subView);
                        GGDebug.Trace("$$$ " + view.GetType() + " -> " + view.NativeView.LayoutParameters);
                    }
                    

                    GGDebug.Trace(widthMeasureSpec, heightMeasureSpec, "->", _owner.Size);
                    var density = GGDirector.Instance.Density;
                    this.SetMeasuredDimension(
                        (int) (_owner.Size.Width*density), (int) (_owner.Size.Height*density));
                }                         
            }           
        }

        /// <summary>
        /// This constructor does the real work; the other two chain into it. The density is read
        /// once here and captured by the offset delegates, so they keep using that value.
        /// </summary>
        public GGScrollView(GGOrientation orientation, float width, float height)
            : base(width, height)
        {
            Orientation = orientation;

            var frameLayout = new FrameLayout(Context);
            ViewGroup scrollView;

            var den = GGDirector.Instance.Density;

            if (orientation == GGOrientation.Vertical)
            {
                var theScrollView =
                    new TheVerticalScrollView(this, Context);

                scrollView = theScrollView;

                // The casts below cut off the fraction, so 10.7 units at density 1.5 give 16
                // pixels. A request for (0,0) scrolls to pixel row 1 instead, and this keeps the
                // call out of the (0,0) jump check in TheVerticalScrollView.OnScrollChanged.
                _setContentOffset = (xy) =>
                                        {
                                            var x = (int)(xy.X * den);
                                            var y = (int)(xy.Y * den);

                                            if (x == 0 && y == 0)
                                            {
                                                theScrollView.ScrollTo(0, 1);
                                            }
                                            else
                                            {
                                                theScrollView.ScrollTo(x, y);
                                            }
                                        };

                // ScrollX and ScrollY are whole pixels; dividing by the float density gives
                // fractional units.
                _getContentOffset = () =>
                                        {
                                            var x = theScrollView.ScrollX/den;
                                            var y = theScrollView.ScrollY/den;

                                            return new PointF(x, y);
                                        };
                

                // If setting OverScrollMode fails, the error is logged and construction continues.
                try
                {
                    scrollView.OverScrollMode = OverScrollMode.Never;
                }
                catch (Exception exception)
                {
                    GGDebug.LogException(exception);
                }        
            }
            else if (orientation == GGOrientation.Horizontal)
            {
                var theScrollView =
                    new TheHorizontalScrollView(this, Context);

                scrollView = theScrollView;

                _setContentOffset = (xy) =>
                                        {
                                            var x = (int)(xy.X * den);
                                            var y = (int)(xy.Y * den);
                                            theScrollView.ScrollTo(x, y);
                                        };

                _getContentOffset = () =>
                                        {
                                            var x = theScrollView.ScrollX/den;
                                            var y = theScrollView.ScrollY/den;

                                            return new PointF(x, y);
                                        };

                try
                {
                    scrollView.OverScrollMode = OverScrollMode.Never;
                }
                catch (Exception exception)
                {
                    GGDebug.LogException(exception);
                }                                
            }
            else
            {
                // Only Vertical and Horizontal are accepted.
                throw new ArgumentException("orientation");
            }

            // The FrameLayout matches the scroller's width, wraps its content's height, and
            // becomes the scroller's only native child.
            frameLayout.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            scrollView.AddView(frameLayout);            
            
            _view = scrollView;

            // SubViews is bound to the FrameLayout, so added children sit inside the scrolled
            // content and not directly in the scroller.
            SubViews = new ViewCollection(this, frameLayout);
        }       

        protected override View CreateAndroidView()
        {
            return _view;
        }

        /// <summary>
        /// Only the new position is passed on; the old values are dropped.
        /// </summary>
        private void OnScrollChanged(float l, float t, float oldl, float oldt)
        {
            GGUtils.CallEvent(ScrollChanged, this, new PointF(l, t));
        }


        private readonly ViewGroup _view;
        private readonly Action<PointF> _setContentOffset;
        private readonly Func<PointF> _getContentOffset;
    }
}
