/*
 * Lays out child views in a grid of rows and columns, much like a table whose tracks are either
 * fixed lengths or shares ("stars") of the leftover space. Views are placed through Cells, which
 * records each view with its grid position and also adds it to the view's subviews. Adding or
 * removing a subview triggers a full relayout. Removal first drops cells whose view no longer has
 * a parent, so only attached views are positioned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;

namespace TORVITRO
{
    public class GGGridView : GGView
    {
        /// <summary>
        /// Created lazily on first access and then reused, so every caller shares the same
        /// collection bound to this grid.
        /// </summary>
        public CellCollection Cells => GGUtils.CreateSingleton(ref _cells, () => new CellCollection(this));

        public GGGridLength[] ColumnDefinitions = null;
        public GGGridLength[] RowDefinitions = null;
        private CellCollection _cells = null;
        public GGThickness Padding = 0;
        public float ColumnSpacing = 0;
        public float RowSpacing = 0;

        public GGGridView(float width = 298, float height = 302)
            : base(width, height)
        {
            // Adding a subview re-runs the whole grid layout at the current size.
            SubViewAdded += (s, e) => RequestResizeSubviews();
            SubViewRemoved += (s, e) =>
            {
                // Pruning detached cells before relayout keeps a removed view from being
                // positioned again.
                Cells.Vacuum();
                RequestResizeSubviews();
            };
        }


        internal void RequestResizeSubviews()
        {
            // Passes the current size as both new and old, so the layout is recomputed in place
            // without any size change.
            ResizeSubViews(Size.Width, Size.Height, Size.Width, Size.Height);
        }

        protected override void ResizeSubViews(float newWidth, float newHeight, float oldWidth, float oldHeight)
        {
            // Missing or empty definitions fall back to one star track of weight 1, and each null
            // entry becomes a star of weight 1.
            var cDef = (ColumnDefinitions is { Length: > 0 } ? ColumnDefinitions : [new(1, true)]).Select(it => it ?? new(1, true)).ToArray();
            var rDef = (RowDefinitions is { Length: > 0 } ? RowDefinitions : [new(1, true)]).Select(it => it ?? new(1, true)).ToArray();

            // The grid grows to cover every cell: the track count is the larger of the defined
            // count and the largest column+span or row+span among the cells.
            var trackCounts = Cells
                .Select(it => new { c = it.Item2.Column + it.Item2.ColumnSpan, r = it.Item2.Row + it.Item2.RowSpan })
                .Aggregate(new { c = cDef.Length, r = rDef.Length }, (a, b) => new { c = GGUtils.Max(a.c, b.c), r = GGUtils.Max(a.r, b.r) });

            // Tracks beyond the defined ones are filled in as star tracks of weight 1.
            var cols = Enumerable.Range(0, trackCounts.c).Select(i => cDef.ElementAtOrDefault(i) ?? new GGGridLength(1, true)).ToArray();
            var rows = Enumerable.Range(0, trackCounts.r).Select(i => rDef.ElementAtOrDefault(i) ?? new GGGridLength(1, true)).ToArray();

            // Usable width leaves out padding and one spacing gap between each pair of adjacent
            // columns. For example, width 300, no padding, 2 columns and spacing 10 gives 290.
            float width = Size.Width - Padding.Left - Padding.Right - ((cols.Length - 1) * ColumnSpacing);
            float height = Size.Height - Padding.Top - Padding.Bottom - ((rows.Length - 1) * RowSpacing);

            // What remains for star tracks after the fixed lengths are taken out.
            var remainingWidth = width - cols.Where(it => !it.HasStar).Sum(it => it.Length);
            var remainingHeight = height - rows.Where(it => !it.HasStar).Sum(it => it.Length);

            // Total star weight; each star track receives remaining space times its weight divided
            // by this sum.
            float starWidth = cols.Where(it => it.HasStar).Sum(it => it.Length);
            float starHeight = rows.Where(it => it.HasStar).Sum(it => it.Length);

            // Stores a start/end pair per track: index 2i is the start of track i and 2i+1 is its
            // end.
            var renderingCols = new float[cols.Length * 2];
            var renderingRows = new float[rows.Length * 2];

            float x = Padding.Left;
            for (int i = 0, j = 0, k = 1; i < cols.Length; i++, j += 2, k += 2)
            {
                var it = cols[i];
                renderingCols[j] = x;
                // Example: 290 usable, columns [100 fixed, 1 star] gives remainingWidth 190, so
                // column 0 spans 0–100 and column 1 spans 110–300.
                renderingCols[k] = it.HasStar
                    ? x + remainingWidth * (it.Length / starWidth)
                    : x + it.Length;
                x = renderingCols[k] + ColumnSpacing;
            }

            float y = Padding.Top;
            for (int i = 0, j = 0, k = 1; i < rows.Length; i++, j += 2, k += 2)
            {
                var it = rows[i];
                renderingRows[j] = y;
                renderingRows[k] = it.HasStar
                    ? y + remainingHeight * (it.Length / starHeight)
                    : y + it.Length;
                y = renderingRows[k] + RowSpacing;
            }

            foreach (var it in Cells)
            {
                var view = it.Item1;
                var pos = it.Item2;
                var left = renderingCols[pos.Column * 2];
                var top = renderingRows[pos.Row * 2];
                // The end of the last spanned track: for column 1 with span 2, this reads index
                // (1+2)*2-1 = 5, the end of column 2.
                var right = renderingCols[(pos.Column + pos.ColumnSpan) * 2 - 1];
                var bottom = renderingRows[(pos.Row + pos.RowSpan) * 2 - 1];
                var margin = view.Margin;
                it.Item1.SetPosition(left + margin.Left, top + margin.Top);
                // The cell rectangle is shrunk by the view's margin on every side.
                it.Item1.SetSize(right - left - margin.Left - margin.Right, bottom - top - margin.Top - margin.Bottom);
            }
        }

        public class CellCollection : IEnumerable<Tuple<GGView, GGGridPosition>>
        {
            private readonly GGGridView grid;
            private readonly List<Tuple<GGView, GGGridPosition>> items;

            internal CellCollection(GGGridView grid)
            {
                this.grid = grid;
                this.items = new List<Tuple<GGView, GGGridPosition>>();
            }

            /// <summary>
            /// The cell is recorded before the view joins the subviews, so any layout that runs as
            /// a result of the add already sees it.
            /// </summary>
            public void Add(GGView view, GGGridPosition position)
            {
                items.Add(Tuple.Create(view, position));
                grid.SubViews.Add(view);
            }
            public void Add(GGView view, int column, int row)
            {
                items.Add(Tuple.Create(view, new GGGridPosition(column, row, 1, 1)));
                grid.SubViews.Add(view);
            }
            public void Add(GGView view, int column, int row, int columnSpan, int rowSpan)
            {
                items.Add(Tuple.Create(view, new GGGridPosition(column, row, columnSpan, rowSpan)));
                grid.SubViews.Add(view);
            }

            IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
            public IEnumerator<Tuple<GGView, GGGridPosition>> GetEnumerator() => items.GetEnumerator();

            internal void Vacuum()
            {
                var countBefore = items.Count;
                // A view whose SuperView is null is treated as removed from the grid, and its cell
                // is discarded.
                items.RemoveAll(it => it.Item1.SuperView == null);
                var countAfter = items.Count;
                if (countBefore != countAfter) GGDebug.Trace(countBefore, countAfter);
            }
        }

    }

}
