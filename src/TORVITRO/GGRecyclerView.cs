/*
 * Shows a scrolling list of items but creates views only for the items in view. Each item has a
 * Holder whose Position and Size come from a LayoutBuilder, and the layout result sizes the inner
 * content view. On each scroll change the visible index range is recomputed, and its difference
 * with the previous range decides which holders lose their view and which get one. Views are
 * pooled by reuse id, taken from the unused pool or made with createView, then filled through
 * fillView with a cancellation token. Setting items or resizing reruns the layout and then the
 * scroll handler.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Linq;
using Android.Content;

namespace TORVITRO
{
	public class GGRecyclerView: GGScrollView
	{
		private readonly GGView contentView;
		public SizeF ContentSize => contentView.Size;

		private readonly Func<string,GGView> createView;
		private readonly Action<GGView, object, CancellationToken> fillView;
		public IList ItemsSource { set{ SetItemsSource(value); } }

		/// <summary>
		/// For a single view kind; the reuse id passed to the factory is ignored.
		/// </summary>
		public GGRecyclerView(GGOrientation orientation, Func<GGView> createView, Action<GGView,object,CancellationToken> fillView):
			this(orientation, reuse=>createView(), fillView)
		{
		}

		public GGRecyclerView(GGOrientation orientation, Func<string,GGView> createView, Action<GGView,object,CancellationToken> fillView):
			base(orientation, 100, 100)
		{
			this.createView = createView;
			this.fillView = fillView;
			// The range search walks the scroll axis, so the layout must place holders in
			// increasing order along it.
			if (orientation == GGOrientation.Vertical)
				getVisibleRange = GetVisibleRangeY;
			else
				getVisibleRange = GetVisibleRangeX;

			this.SubViews.Add(contentView = new GGView(100, 100));
			ScrollChanged += GGRecyclerView_ScrollChanged;
		}

		/// <summary>
		/// Keeps the scroll position proportional across a resize. Example: content 1000 tall, old
		/// height 400, offset 300 gives yOfs 0.5; with a new 1200 layout in a 500 view the offset
		/// becomes 0.5 * 700 = 350. Content within 5 of the old size resets to 0.
		/// </summary>
		protected override void ResizeSubViews (float newWidth, float newHeight, float oldWidth, float oldHeight)
		{
			var xOfs = contentView.Size.Width <= oldWidth + 5
				? 0
				: this.ContentOffset.X / Math.Max(1, contentView.Size.Width - oldWidth);
			var yOfs = contentView.Size.Height <= oldHeight + 5
				? 0
				: this.ContentOffset.Y / Math.Max(1, contentView.Size.Height - oldHeight);

			// RefreshFull hides every view and empties the visible range, so the scroll handler
			// call below is what shows views again.
			RefreshFull();
			this.ContentOffset = new PointF(
				x: xOfs * Math.Max(1, contentView.Size.Width - this.Size.Width),
				y: yOfs * Math.Max(1, contentView.Size.Height - this.Size.Height));

			GGRecyclerView_ScrollChanged(this, this.ContentOffset);
		}

		private IList itemsSource = new object[0];
		/// <summary>
		/// View pools keyed by reuse id (null becomes ""); a view moves between the two sets as
		/// holders are shown and hidden.
		/// </summary>
		private readonly Dictionary<string, HashSet<GGView>> unusedViews = new Dictionary<string, HashSet<GGView>>();
		private readonly Dictionary<string, HashSet<GGView>> usedViews = new Dictionary<string, HashSet<GGView>> ();
		private readonly List<Holder> holders = new List<Holder>();
		/// <summary>
		/// Holder indices that currently own a view; every holder in this range has a non-null
		/// View.
		/// </summary>
		private GGRange rangeOfVisible = new GGRange(0,0);
		private LayoutBuilder layoutBuilder = null;
		public LayoutBuilder Layout { set { layoutBuilder = value; }}

		/// <summary>
		/// Ignored after disposal. The source is copied, so later changes to the caller's list are
		/// not seen, and a list whose items compare equal in order to the current ones changes
		/// nothing. Null acts as an empty list.
		/// </summary>
		public void SetItemsSource(IList source)
		{
			if (Disposables.IsDisposed) return;

			var newCopy = (source ?? new object[0]).Cast<object>().ToList();
			if (newCopy.Cast<object>().SequenceEqual(itemsSource.Cast<object>()))
				return;

			itemsSource = newCopy;
			RefreshPartial();
			GGRecyclerView_ScrollChanged(this, ContentOffset);
		}

		/// <summary>
		/// The layout writes Position and Size, the refresh methods set Item, and View and Cts are
		/// set only while the item is shown.
		/// </summary>
		public class Holder
		{
			public CancellationTokenSource Cts;
			public PointF Position;
			public SizeF Size;
			public object Item;
			public GGView View;
			public string ReuseId;

			public override string ToString ()
			{
				return $"[Position={Position}, Size={Size}, Item={Item}, View={View}, ReuseId={ReuseId}]";
			}
		}

		/// <summary>
		/// Prepare must set every holder's Position and Size from the viewport size and return the
		/// content size.
		/// </summary>
		public abstract class LayoutBuilder
		{
			public abstract SizeF Prepare(SizeF size, IList<Holder> holders);
		}

		public class CustomLayoutBuilder: LayoutBuilder
		{
			private readonly Func<SizeF,IList<Holder>,SizeF> prepareFunc;

			public CustomLayoutBuilder(Func<SizeF,IList<Holder>,SizeF> prepareFunc)
			{
				this.prepareFunc = prepareFunc;
			}

			public override SizeF Prepare (SizeF size, IList<Holder> holders)
			{
				return prepareFunc(size, holders);
			}
		}

		public class StretchWidthLayout : LayoutBuilder
		{
			public GGThickness Padding = 5;
			public float ColumnSpacing = 5;
			public float RowSpacing = 5;
			public int ColumnMinCount = 2;
			public int ColumnMaxCount = 4;
			public float ItemWidth = 120;
			public float ItemHeight = 120;

			/// <summary>
			/// Example with width 400 and the defaults: 390 for items, (390 + 5) / 125 truncates to
			/// 3 columns, each (390 - 10) / 3 ≈ 126.67 wide; item 4 sits at (136.67, 130). The
			/// height is the last item's bottom plus bottom padding, or just the vertical padding
			/// with no items.
			/// </summary>
			public override SizeF Prepare(SizeF size, IList<Holder> holders)
			{
				var fullWidthForItems = size.Width - Padding.Left - Padding.Right;
				var columnCount = (int)((fullWidthForItems + ColumnSpacing) / (ItemWidth + ColumnSpacing));
				columnCount = GGUtils.Clamp (columnCount, ColumnMinCount, ColumnMaxCount);

				var itemWidth = (fullWidthForItems - (columnCount-1)*ColumnSpacing) / columnCount;
				var itemHeight = ItemHeight;

				var maxY = Padding.Top + Padding.Bottom;

				for (int i = 0; i < holders.Count; i++)
				{
					var colIndex = i % columnCount;
					var rowIndex = i / columnCount;
					var posX = Padding.Left + colIndex * (itemWidth + ColumnSpacing);
					var posY = Padding.Top + rowIndex * (itemHeight + RowSpacing);

					holders [i].Position = new PointF (posX, posY);
					holders [i].Size = new SizeF (itemWidth, itemHeight);
					maxY = posY + itemHeight + Padding.Bottom;
				}

				return new SizeF (size.Width, maxY);
			}
		}

		public class AspectWidthHeightLayout: LayoutBuilder
		{
			public GGThickness Padding = 5;
			public float ColumnSpacing = 5;
			public float RowSpacing = 5;
			public int ColumnMinCount = 2;
			public int ColumnMaxCount = 4;
			public float ItemWidth = 120;
			public float ItemHeight = 120;

			public override SizeF Prepare(SizeF size, IList<Holder> holders)
			{
				var fullWidthForItems = size.Width - Padding.Left - Padding.Right;
				var columnCount = (int)((fullWidthForItems + ColumnSpacing) / (ItemWidth + ColumnSpacing));
				columnCount = GGUtils.Clamp (columnCount, ColumnMinCount, ColumnMaxCount);

				var itemWidth = (fullWidthForItems - (columnCount-1)*ColumnSpacing) / columnCount;
				// Height scales with the stretched width to keep the ItemWidth:ItemHeight ratio;
				// with the 120x120 defaults items stay square.
				var itemHeight = ItemHeight * itemWidth / ItemWidth;

				var maxY = Padding.Top + Padding.Bottom;

				for (int i = 0; i < holders.Count; i++)
				{
					var colIndex = i % columnCount;
					var rowIndex = i / columnCount;
					var posX = Padding.Left + colIndex * (itemWidth + ColumnSpacing);
					var posY = Padding.Top + rowIndex * (itemHeight + RowSpacing);

					holders [i].Position = new PointF (posX, posY);
					holders [i].Size = new SizeF (itemWidth, itemHeight);
					maxY = posY + itemHeight + Padding.Bottom;
				}

				return new SizeF (size.Width, maxY);
			}
		}
			
		public class AspectHorizontalLayout : LayoutBuilder
		{
			public GGThickness Padding = 5;
			public float ColumnSpacing = 5;

			/// <summary>
			/// One row of squares whose side is the height minus vertical padding. Example: height
			/// 130 gives 120x120 items at x = 5, 130, 255, and three items give a content width of
			/// 380.
			/// </summary>
			public override SizeF Prepare(SizeF size, IList<Holder> holders)
			{
				var itemWidth = size.Height - Padding.Top - Padding.Bottom;

				var itemHeight = size.Height - Padding.Top - Padding.Bottom;

				var maxX = Padding.Left + Padding.Right;

				for (int i = 0; i < holders.Count; i++)
				{
					var posX = Padding.Left + i * (itemWidth + ColumnSpacing);
					var posY = Padding.Top;

					holders [i].Position = new PointF (posX, posY);
					holders [i].Size = new SizeF (itemWidth, itemHeight);
					maxX = posX + itemWidth + Padding.Right;
				}

				return new SizeF (maxX, size.Height);
			}
		}

		protected virtual SizeF PrepareLayout(SizeF size)
		{
			if (layoutBuilder != null)
			{
				// Reuse ids are cleared before each layout, so views share the "" pool unless the
				// builder assigns ids.
				holders.ForEach(it=>it.ReuseId = null);
				return layoutBuilder.Prepare(size, holders);
			}
			else
				return size;
		}

		/// <summary>
		/// From the index BinaryIndexOf gives, steps back over holders whose right edge still
		/// reaches the left point, forward past holders ending at or before it, then counts holders
		/// until one starts beyond the right point.
		/// </summary>
		private GGRange GetVisibleRangeX(PointF pos)
		{
			var start = GGUtils.BinaryIndexOf (this.holders, it => it.Position.X, pos.X);
			var leftPoint = pos.X;
			var rightPoint = pos.X + Size.Width;

			while (start > 0)
			{
				var it = holders [start - 1];
				if (it.Position.X + it.Size.Width < leftPoint)
					break;
				start--;
			}

			while (start < holders.Count)
			{
				var it = holders [start];
				if (it.Position.X + it.Size.Width > leftPoint)
					break;
				start++;
			}

			var count = 0;
			for (int i = start; i < holders.Count; i++, count++)
			{
				var it = holders [i];
				if (it.Position.X > rightPoint)
					break;
			}
			return new GGRange (start, count);
		}

		private GGRange GetVisibleRangeY(PointF pos)
		{
			var start = GGUtils.BinaryIndexOf (this.holders, it => it.Position.Y, pos.Y);
			var topPoint = pos.Y;
			var bottomPoint = pos.Y + Size.Height;

			while (start > 0)
			{
				var it = holders [start - 1];
				if (it.Position.Y + it.Size.Height < topPoint)
					break;
				start--;
			}

			while (start < holders.Count)
			{
				var it = holders [start];
				if (it.Position.Y + it.Size.Height > topPoint)
					break;
				start++;
			}

			var count = 0;
			for (int i = start; i < holders.Count; i++, count++)
			{
				var it = holders [i];
				if (it.Position.Y > bottomPoint)
					break;
			}
			return new GGRange (start, count);
		}

		private readonly Func<PointF, GGRange> getVisibleRange;

		private void GGRecyclerView_ScrollChanged(object sender, PointF e)
		{
			GGDebug.Validate ();
			var rangeOfVisibleNext = holders.Count == 0 ? new GGRange (0, 0) : getVisibleRange (e);

			// Hiding before showing returns leaving views to the pool first, so entering items can
			// reuse them. Example: [10,20) to [13,23) hides 10–12 and shows 20–22.
			for (int i = rangeOfVisible.Start; i < rangeOfVisible.EndExclusive; i++)
			{
				if (!rangeOfVisibleNext.Contains (i))
					HideView (holders [i]);
			}

			for (int i = rangeOfVisibleNext.Start; i < rangeOfVisibleNext.EndExclusive; i++)
			{
				if (!rangeOfVisible.Contains (i))
					ShowView (holders[i]);
			}

			rangeOfVisible = rangeOfVisibleNext;
		}

		/// <summary>
		/// Matches holders to a new item list while keeping views whose items stayed in place.
		/// </summary>
		private void RefreshPartial()
		{
			for (int i = holders.Count; i < itemsSource.Count; i++)
				holders.Add(new Holder());

			var extraCount = holders.Count - itemsSource.Count;
			if (extraCount > 0)
			{
				// Visible indices past the new count are hidden and the range trimmed before those
				// holders are removed, since HideView needs the holder's view and the comparison
				// below must stay within the list.
				var newRangeOfVisible = rangeOfVisible.TrimEnd(itemsSource.Count);

				for (int i = itemsSource.Count; i < holders.Count; i++)
				{
					if (rangeOfVisible.Contains (i))
						HideView (holders [i]);
				}

				rangeOfVisible = newRangeOfVisible;
				holders.RemoveRange (itemsSource.Count, extraCount);
			}

			var visibleSame = true;
			// Items are compared by reference; if any visible index holds a different item, all
			// visible views are hidden and the range emptied so the scroll handler refills them.
			for (int i = rangeOfVisible.Start; visibleSame && i < rangeOfVisible.EndExclusive; i++)
				visibleSame = itemsSource [i] == holders [i].Item;

			if (!visibleSame)
			{
				for (int i = rangeOfVisible.Start; i < rangeOfVisible.EndExclusive; i++)
					HideView (holders [i]);
				rangeOfVisible = GGRange.Empty;
			}

			for (int i = 0; i < itemsSource.Count; i++)
			{
				holders[i].Item = itemsSource[i];
			}

			contentView.Size = PrepareLayout(Size);

			// Views kept through the refresh take their frame from the new layout.
			for (int i = rangeOfVisible.Start; i < rangeOfVisible.EndExclusive; i++)
			{
				var it = holders[i];
				it.View.Size = it.Size;
				it.View.Position = it.Position;
			}

		}

		private static HashSet<GGView> GetListForKey(Dictionary<string, HashSet<GGView>> storage, string key)
		{
			// Dictionary keys cannot be null, so a null reuse id maps to ""; the set is created on
			// first use.
			key = key ?? "";
			if (!storage.ContainsKey (key))
				storage [key] = new HashSet<GGView> ();
			return storage [key];
		}

		/// <summary>
		/// Returns every used view to the unused pool, replaces all holders with new ones and
		/// reruns the layout; no view is shown here.
		/// </summary>
		private void RefreshFull()
		{
			for (int i = rangeOfVisible.Start; i < rangeOfVisible.EndExclusive; i++)
				HideView (holders [i]);
			rangeOfVisible = GGRange.Empty;

			foreach (var it in usedViews)
			{
				var unused = GetListForKey (unusedViews, it.Key);
				var used = it.Value;

				foreach (var view in used)
				{
					unused.Add (view);
				}
				used.Clear ();
			}

			holders.Clear ();

			for (int i = holders.Count; i < itemsSource.Count; i++)
				holders.Add(new Holder());

			var extraCount = holders.Count - itemsSource.Count;
			if (extraCount > 0)
			{
				holders.RemoveRange (itemsSource.Count, extraCount);
			}

			for (int i = 0; i < itemsSource.Count; i++)
			{
				holders[i].Item = itemsSource[i];
			}

			contentView.Size = PrepareLayout (Size);
		}

		/// <summary>
		/// Takes any unused view for the reuse id or creates one, registered with Disposables and
		/// added hidden to contentView; it is then shown, framed, given a new token source and
		/// filled through fillView.
		/// </summary>
		private void ShowView(Holder holder)
		{
			var unused = GetListForKey (unusedViews, holder.ReuseId);
			var used = GetListForKey (usedViews, holder.ReuseId);

			var view = unused.FirstOrDefault ();
			if (view != null)
			{
				unused.Remove (view);
			}
			else
			{
				Disposables.Add(view = createView(holder.ReuseId));
				view.AutoresizingMask = GGView.Autoresizing.RightBottom;
				view.IsVisible = false;
				contentView.SubViews.Add (view);
			} 

			holder.View = view;
			view.IsVisible = true;
			used.Add (holder.View);

			holder.View.Size = holder.Size;
			holder.View.Position = holder.Position;

			GGUtils.NewCts(ref holder.Cts);
			fillView (holder.View, holder.Item, holder.Cts.Token);
		}

		/// <summary>
		/// Reverse of ShowView: the view returns to the unused pool, is hidden, its token source
		/// goes to DeleteCts and the holder drops it. The holder must own a view.
		/// </summary>
		private void HideView(Holder holder)
		{
			var unused = GetListForKey (unusedViews, holder.ReuseId);
			var used = GetListForKey (usedViews, holder.ReuseId);

			used.Remove (holder.View);
			unused.Add (holder.View);

			holder.View.IsVisible = false;
			GGUtils.DeleteCts(ref holder.Cts);
			holder.View = null;
		}

	}
}
