/*
 * Lays out its children one after another, in a column or in a row, and resizes itself along that
 * axis to fit them. The layout runs again when a child is added or removed, when a child's size or
 * visibility changes, when the stack is resized, and when Spacing or Padding is set. A re-entrancy
 * flag makes the sizing calls that layout makes itself return at once.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;


namespace TORVITRO
{ 
    public class GGStackView : GGView
    {
        /// <summary>
        /// These are floors for the stack's computed height (vertical) or width (horizontal).
        /// </summary>
        public float MinWidth = 10.0f;
        public float MinHeight = 10.0f;

        public GGStackView(GGOrientation orientation, float width = 300f, float height = 300f): base(width, height)
        {            
            _isVertical = orientation == GGOrientation.Vertical;

            SubViewAdded += OnSubViewAdded;
            SubViewRemoved += OnSubViewRemoved;
        }

        private void OnSubViewAdded(object sender, SubviewEventArgs args)
        {
            // Size and visibility changes both trigger the same layout. OnSubViewRemoved
            // unsubscribes the same handlers, so a removed child no longer triggers layout.
            args.SubView.SizeChanged += OnChildSizeChanged;
            args.SubView.IsVisibleChanged += OnChildSizeChanged;
            AdjustSubViewsAndResize();
        }

        private void OnSubViewRemoved(object sender, SubviewEventArgs args)
        {
            args.SubView.SizeChanged -= OnChildSizeChanged;
            args.SubView.IsVisibleChanged -= OnChildSizeChanged;
            AdjustSubViewsAndResize();
        }

        private void OnChildSizeChanged(object sender, EventArgs e)
        {
            AdjustSubViewsAndResize();
        }

        protected override void ResizeSubViews(float newWidth, float newHeight, float oldWidth, float oldHeight)
        {
            AdjustSubViewsAndResize(newWidth, newHeight);
        }

        public float Spacing
        {
            get
            {
                return spacing;
            }

            set
            {
                spacing = value;
                AdjustSubViewsAndResize();
            }
        }

        public GGThickness Padding
        {
            get
            {
                return padding;
            }
            set
            {
                padding = value;
                AdjustSubViewsAndResize();
            }
        }

        /// <summary>
        /// SetSize on the stack or a child can raise SizeChanged or ResizeSubViews, which leads
        /// back here. The flag makes those nested calls return, and finally clears it even when
        /// layout throws.
        /// </summary>
        private bool _isAdjusting = false;
        private void AdjustSubViewsAndResize()
        {
            AdjustSubViewsAndResize(Size.Width, Size.Height);
        }
        private void AdjustSubViewsAndResize(float width, float height)
        {
            if (_isAdjusting) return;

            try
            {
                _isAdjusting = true;

                if (_isVertical)
                {
                    // The query is lazy, so visibility is checked again on each Sum, Any, Count
                    // and foreach.
                    var visibleViews = SubViews.Where(it => it.Visible);

                    var contentWidth = width - padding.Left - padding.Right;

                    // Example: padding 10 top and bottom, two visible children measuring 40 and 60
                    // with no margins, and spacing 5 give 20 + 100 + 5 = 125.
                    var contentHeight =
                        padding.Top + padding.Bottom +
                        visibleViews.Sum(it => it.Margin.Top + it.Margin.Bottom + it.MeasureHeight(contentWidth - it.Margin.Left - it.Margin.Right));

                    if (visibleViews.Any()) contentHeight += (visibleViews.Count() - 1) * spacing;

                    contentHeight = Math.Max(MinHeight, contentHeight);

                    // The width passed in is kept, and only the height is taken from the content.
                    if (Size.Width != width || Size.Height != contentHeight)
                    {
                        SetSize(width, contentHeight);
                    }

                    float y = padding.Top;
                    // Each child gets the content width minus its horizontal margins. It is placed
                    // below the previous child, its margins and the spacing.
                    foreach (var subView in visibleViews)
                    {                        
                        subView.SetSize(contentWidth - subView.Margin.Left - subView.Margin.Right, subView.MeasureHeight(contentWidth - subView.Margin.Left - subView.Margin.Right));
                        subView.SetPosition(padding.Left + subView.Margin.Left, y + subView.Margin.Top);
                        subView.AutoresizingMask = Autoresizing.None; // manually resize this view;                        

                        y += subView.Size.Height + subView.Margin.Top + subView.Margin.Bottom + spacing;
                    }
                }
                else
                {
                    // In the horizontal case the height stays fixed and the width is computed.
                    // Every subview is counted, visible or not, each is measured at the content
                    // height, and margins are not used.
                    var contentHeight = height - padding.Top - padding.Bottom;

                    var contentWidth =
                        padding.Left + padding.Right +
                        SubViews.Sum(it => it.MeasureWidth(contentHeight));

                    if (SubViews.Count > 1) contentWidth += (SubViews.Count - 1) * spacing;

                    contentWidth = Math.Max(MinWidth, contentWidth);

                    if (Size.Width != contentWidth || Size.Height != height)
                    {
                        SetSize(contentWidth, height);
                    }

                    float x = padding.Left;
                    foreach (var subView in SubViews)
                    {
                        subView.SetSize(subView.MeasureWidth(contentHeight), contentHeight);
                        subView.SetPosition(x, padding.Top);
                        subView.AutoresizingMask = Autoresizing.None; // manually resize this view;
                        
                        x += subView.Size.Width + spacing;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the layout can be left partly done.
                GGDebug.LogException(e);
            }
            finally
            {
                _isAdjusting = false;
            }
        }
       
        private bool _isVertical = true;
        private GGThickness padding = 0;
        private float spacing = 0;
    }        
}
