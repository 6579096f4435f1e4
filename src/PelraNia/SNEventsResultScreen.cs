/*
 * Shows a filtered list of events mixed with zone arm and disarm incidents, in a grid with date
 * headers, and loads more pages as the user scrolls. StartEventsLoading fetches the first page and
 * the incidents, MergeSource turns both into one sorted list, and ContinueEventsLoading then polls
 * for the endIsReached flag that the scroll handler sets. Each loading run gets its own token
 * linked to the screen token created in OnEnter, and a new filter from the side panel replaces
 * that token and starts over. The recycler view places items through OnPrepareLayout and builds
 * and fills them through OnCreateView and OnFillView, keyed by the "header" and "event" reuse ids.
 */
using PelraNia.Interfaces;

using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;

using TORVITRO;
using GG.Android;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
	public class SNEventsResultScreen : SNScreen
	{
		private SNEventFilter filter;


		/// <summary>
		/// Screen-wide source, renewed on each OnEnter; its token is the parent of the loading
		/// token and the stop signal for the GC loop.
		/// </summary>
		private CancellationTokenSource cts;
		/// <summary>
		/// Renewed for each loading run, so a filter change gives a new token to the load it
		/// starts.
		/// </summary>
		private CancellationTokenSource eventLoadingCts;
		ISNEventCollection events;
		SNIncident[] incidents = new SNIncident[0];
		/// <summary>
		/// Set by the scroll handler and cleared by the paging loop after each fetch attempt.
		/// </summary>
		bool endIsReached = false;
		bool firstEnterScreen = true;

		readonly GGRecyclerView eventsView;
		readonly GGTextView noResult;
		readonly GGButtonView filterViewBack;
		readonly SNFilterView filterView;
		readonly GGActivityLineView activityView;
		readonly GGActivityLineView activityBottomView;
		readonly GGTextView eventCounter;

		public System.Action<ISNEvent, ISNEvent[]> OpenEventAction = null;
		internal System.Action<System.Action<SNPostFactumResult>> OpenDrawRegionAction = null;

		public SNEventsResultScreen(SNEventFilter filter)
		{
			GGDebug.Assert(filter != null);
			this.filter = filter;
			// Since is always cleared and Until defaults to now, so the first page starts from a
			// fixed upper bound on time.
			this.filter.Since = null;
			if(!this.filter.Until.HasValue)
				this.filter.Until = DateTime.UtcNow;

			var width = Size.Width;
			var height = Size.Height;

			SubViews.AddRange(
				new GGRecyclerView(GGOrientation.Vertical, OnCreateView, OnFillView)
				{
					Size = Size,
					Position = new System.Drawing.PointF(0, 0),
					AutoresizingMask = Autoresizing.WidthHeight,
					Layout = new GGRecyclerView.CustomLayoutBuilder(OnPrepareLayout)
				}.Out(out eventsView),
				new GGTextView(global::Localization.T("No events"), width, height)
				{
					Position = new System.Drawing.PointF(0, 0),
					AutoresizingMask = Autoresizing.WidthHeight,
					TextSize = 20,
					TextColor = System.Drawing.Color.Gray,
					Visible = false
				}.Out(out noResult),
				new GGView(width, 40)
				{
					Position = new System.Drawing.PointF(0, -35),
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color
				},
				new GGView(width, 56)
				{
					AutoresizingMask = Autoresizing.WidthBottom,
					BackgroundColor = Constants.menu_color,
					SubViews = 
					{
						new GGTextView(filter.GetTitle(), width - 100, 56)
						{
							Position = new System.Drawing.PointF(50, 0),
							AutoresizingMask = Autoresizing.WidthHeight,
							TailTruncation = true,
							TextSize = 22,
							TextColor = Constants.menu_title_color,
						},
						new GGImageButtonView(Constants.ic_arrow_back_white_48dp, 48, 48, () => GGUtils.TryInvoke(BackAction))
						{
							Center = new System.Drawing.PointF(25, 28),
							AutoresizingMask = Autoresizing.RightBottom,
							TintColor = Constants.main_action_color,
						},
						new GGImageButtonView(Constants.ic_search_white_48dp, 48, 48, OnToggleFilterView) 
						{ 
							Center = new PointF(width - 25, 28), 
							AutoresizingMask = Autoresizing.LeftBottom, 
							TintColor = Constants.main_action_color 
						},
						new GGTextView("?", 100, 25)
						{ 
							Center = new PointF(width - 100, 28), 
							AutoresizingMask = Autoresizing.WidthHeight, 
							TextSize = 15, 
							TextColor = Color.FromArgb(127, Color.White),
							TextAlign = GGTextAlign.Trailing,
							TextLineAlign = GGTextAlign.Center,
							Visible = GGUtils.IsDebug
						}.Out(out eventCounter)
					}
				},
				new GGActivityLineView(Constants.primary_color, width, 15) { Position = new PointF(0, 56), AutoresizingMask = Autoresizing.WidthBottom, Visible = false }.Out(out activityView),
				new GGActivityLineView(Constants.primary_color, width, 15) { Position = new PointF(0, height - 15), AutoresizingMask = Autoresizing.WidthTop, Visible = false }.Out(out activityBottomView),
				new GGButtonView(width, height, OnHideFilterView) { Position = new PointF(0, 0), AutoresizingMask = Autoresizing.WidthHeight, IsVisible = false, BackgroundColor = Color.FromArgb(192, Color.Black) }.Out(out filterViewBack),
				new SNFilterView(filter, true) { Size = new SizeF(300, height), Position = new PointF(width - 300, 0), AutoresizingMask = Autoresizing.LeftHeight, IsVisible = false, ApplyFilterCommand = OnFilterChanged, CloseViewCommand = OnHideFilterView, OpenDrawRegionAction = it => GGUtils.TryInvoke(OpenDrawRegionAction, it) }.Out(out filterView)
			);
		}
		public override void OnEnter()
		{
			// Only the first entry runs a full load; later entries keep the held list and only
			// resume paging.
			base.OnEnter();
			eventsView.ScrollChanged += EventsView_ScrollChanged;

			var screenToken = GGUtils.NewCts(ref cts).Token;

			StartGCColecting(screenToken);

			var eventLoadingToken = GGUtils.NewCts(ref eventLoadingCts, screenToken).Token;

			if (firstEnterScreen)
			{
				firstEnterScreen = false;
				StartEventsLoading(filter, eventLoadingToken);
			}
			else
			{
				ContinueEventsLoading(eventLoadingToken);
			}
		}
		public override void OnExit()
		{
			base.OnExit();
			eventsView.ScrollChanged -= EventsView_ScrollChanged;
			GGUtils.DeleteCts(ref cts);
		}

		/// <summary>
		/// Requests a generation-1 collection every 10000 ms. The token is checked only before each
		/// wait, so a cancel during the wait still lets one more collection run.
		/// </summary>
		private async void StartGCColecting(CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				await Task.Delay(10000);
				System.GC.Collect(1);
			}
		}
		/// <summary>
		/// Runs every time the filter changes as well as on first entry. The list is emptied before
		/// the fetch, so a slow load shows the top activity line over a blank list. The incidents
		/// come from the filter's zone, or from its channel's zone when no zone is set.
		/// </summary>
		private async void StartEventsLoading(SNEventFilter f, CancellationToken token)
		{
			GGDebug.Trace("started");
			if (!token.IsCancellationRequested)
			{
				filter = f;
				activityView.Visible = true;
				using (GGUtils.Using(() => activityView.Visible = false))
				{
					try
					{
						eventsView.ItemsSource = new ISNEvent[0];

						events = SNUtils.GetEvents(f);
						await events.UpdateAsync();
						var zoneIncidents = await (filter.Zone ?? filter.Channel.Zone).GetIncidentsAsync();
						// A superseded or exited load returns here without touching the list, the
						// empty label or paging.
						if (token.IsCancellationRequested) return;
						incidents = zoneIncidents;
						eventsView.ItemsSource = MergeSource(filter, events, incidents);
						eventCounter.Text = events.Count.ToString() + "+" + incidents.Length.ToString();
						eventsView.ContentOffset = new PointF(0, 0);
					}
					catch (Exception ex)
					{
						GGDebug.LogException(ex);
					}
				}
				// Sits outside the try, so it also runs after a failed load, using whatever events
				// and incidents are then held; it counts what the list shows.
				noResult.Visible = MergeSource(filter, events, incidents).Count == 0;
			}
			// Paging continues after a skipped or failed load too; with a cancelled token the loop
			// exits at once.
			ContinueEventsLoading(token);
		}
		/// <summary>
		/// Polls every 200 ms and fetches 120 more events only when the scroll handler has flagged
		/// the end. It stops on cancellation or when LoadNext reports there is nothing more.
		/// </summary>
		private async void ContinueEventsLoading(CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				if (endIsReached)
				{
					activityBottomView.Visible = true;
					using (GGUtils.Using(() => activityBottomView.Visible = false))
					{
						bool hasMore;
						try
						{
							hasMore = await events.LoadNext(120);
						}
						catch (Exception ex)
						{
							// A failed fetch is logged; like any other, it needs another scroll near
							// the end to be tried again.
							GGDebug.LogException(ex);
							endIsReached = false;
							continue;
						}
						endIsReached = false;
						if (token.IsCancellationRequested) return;
						if (!hasMore)
						{
							break;
						}
						eventsView.ItemsSource = MergeSource(filter, events, incidents);
						eventCounter.Text = events.Count.ToString()+ "+" + incidents.Length.ToString();
					}
				}
				await Task.Delay(200);
			}
			GGDebug.Trace("finished");
		}
		/// <summary>
		/// Incidents are kept only within the filter's Since and Until bounds, both inclusive.
		/// Events and incidents are then sorted together by start time or incident date: ascending
		/// when PassToFutureOrFalse is set, descending otherwise. Each incident becomes an "armed
		/// at" or "disarmed at" string, which the layout shows as a header.
		/// </summary>
		static IList MergeSource(SNEventFilter filter, ISNEventCollection events, SNIncident[] incidents)
		{
			if (filter.Since.HasValue && filter.Until.HasValue)
				incidents = incidents.Where(it => filter.Since.Value <= it.Date && it.Date <= filter.Until.Value).ToArray();
			else if(filter.Since.HasValue)
				incidents = incidents.Where(it => filter.Since.Value <= it.Date).ToArray();
			else if(filter.Until.HasValue)
				incidents = incidents.Where(it => it.Date <= filter.Until.Value).ToArray();
			var array = ((IEnumerable<object>)events).Concat((IEnumerable<object>)incidents);
			var sorted = filter.PassToFutureOrFalse ?
				array.OrderBy(obj => obj.Match((ISNEvent it) => it.StartTime, (SNIncident it) => it.Date, DateTime.MinValue)) :
				array.OrderByDescending(obj => obj.Match((ISNEvent it) => it.StartTime, (SNIncident it) => it.Date, DateTime.MinValue));
			var list = sorted
				.Select(obj => obj.Match((ISNEvent it) => it as object, (SNIncident it) => it.IsLocationArmedType ? GGUtils.F(L.ArmedAt, it.Date.ToHipsterString()) : GGUtils.F(L.DisarmedAt, it.Date.ToHipsterString()), null))
				.Where(it => it != null)
				.ToList();

			// Runs of headers at the far edge are trimmed to one. Ascending, with [s1,s2,s3,e1]
			// the leading count is 3, so two are removed, leaving [s3,e1]. Descending,
			// [e1,s1,s2,s3] loses s3 and then s2, leaving [e1,s1]; the trimming never shrinks a
			// list below two items.
			if (filter.PassToFutureOrFalse)
			{
				if (list.Count > 2)
				{
					var count = list.TakeWhile(it => it is string).Count();
					if (count > 1) list.RemoveRange(0, count - 1);
				}
			}
			else
			{
				while (list.Count > 2)
				{
					if (list[list.Count - 1] is string && list[list.Count - 2] is string)
					{
						list.RemoveAt(list.Count - 1);
					}
					else
						break;
				}
			}
			return list;
		}
		void EventsView_ScrollChanged(object sender, PointF e)
		{
			// With a content height of 2000 and a view height of 800, run is 1150, so an offset of
			// 1200 flags the end. Content no taller than the view plus 50 gives run <= 0 and never
			// flags.
			var run = eventsView.ContentSize.Height - eventsView.Size.Height - 50;
			if (0 < run && run < eventsView.ContentOffset.Y)
			{
				endIsReached = true;
				GGDebug.Trace("End is reached");
			}
		}
		void OnHideFilterView()
		{
			filterView.IsVisible = false;
			filterViewBack.IsVisible = false;
		}
		void OnToggleFilterView()
		{
			filterView.IsVisible = !filterView.IsVisible;
			filterViewBack.IsVisible = filterView.IsVisible;
		}
		void OnFilterChanged(SNEventFilter f)
		{
			// Before OnEnter has created the screen source, an already-cancelled token is used, so
			// StartEventsLoading does no fetch.
			var eventLoadingToken = GGUtils.NewCts(ref eventLoadingCts, cts?.Token ?? new CancellationToken(true)).Token;
			StartEventsLoading(f, eventLoadingToken);
			OnHideFilterView();
		}
		/// <summary>
		/// Column count is (innerWidth + 10) / 170, clamped to 2..5. For a width of 720, innerWidth
		/// is 700 and gives 4 columns; itemWidth is (700 - 30) / 4 = 167.5, and items are square. A
		/// header string spans the full inner width at 30 high. It starts below any partly filled
		/// row and resets the column index.
		/// </summary>
		SizeF OnPrepareLayout(SizeF size, IList<GGRecyclerView.Holder> holders)
		{
			var _padding = new GGThickness(10, 66, 10, 60);
			var _columnSpacing = 10f;
			var _rowSpacing = 10f;

			var minColumns = 2;
			var maxColumns = 5;
			var minItemWidth = 160f;
			var itemRatio = 160f / 160f;

			var innerWidth = size.Width - _padding.Left - _padding.Right;
			var colsCount = (int)((innerWidth + _columnSpacing) / (minItemWidth + _columnSpacing));
			colsCount = GGUtils.Clamp(colsCount, minColumns, maxColumns);

			var itemWidth = (innerWidth - (colsCount - 1) * _columnSpacing) / colsCount;
			var itemHeight = (minItemWidth * itemWidth) / minItemWidth;
			var innerHeight = _padding.Top + _padding.Bottom;
			var headerHeight = 30f;

			var currentLineY = _padding.Top;
			var nextLineY = _padding.Top;
			var indexInRow = 0;
			foreach (var holder in holders)
			{
				holder.Item.Match(
					(string it) =>
					{
						holder.Position = new PointF(_padding.Left, nextLineY);
						holder.Size = new SizeF(size.Width- _padding.Left - _padding.Right, headerHeight);
						holder.ReuseId = "header";

						indexInRow = 0;
						currentLineY = nextLineY + headerHeight + _rowSpacing;
						nextLineY = currentLineY;
					},
					(object it) =>
					{
						var x = _padding.Left + indexInRow * (itemWidth + _columnSpacing);
						var y = currentLineY;
						holder.Position = new PointF(x, y);
						holder.Size = new SizeF(itemWidth, itemHeight);
						holder.ReuseId = "event";
						nextLineY = System.Math.Max(currentLineY + itemHeight + _rowSpacing, nextLineY);

						indexInRow++;
						if (indexInRow >= colsCount)
						{
							indexInRow = 0;
							currentLineY = nextLineY;
						}
					});
			}
			// The content height is the bottom of the last row or header plus the bottom padding
			// of 60.
			return new SizeF(size.Width, nextLineY + _padding.Bottom);
		}
		GGView OnCreateView(string reuseId)
		{
			// Header cells hold a single rounded label, which OnFillView finds as the first
			// GGTextView.
			if(reuseId == "header")
				return new GGView(200, 40) {	
					SubViews =
					{
						new GGTextView("", 160, 30)
						{
							Center = new PointF(100, 20),
							AutoresizingMask = Autoresizing.Width | Autoresizing.Bottom | Autoresizing.Top,
							BackgroundColor = Color.White,
							CornerRadius = 15,
							TextColor = Constants.primary_color,
							TextSize = 12,
							TextAlign = GGTextAlign.Center,
							TextLineAlign = GGTextAlign.Center,
						}
					}
				};
			else
				return new SNEventView() { OpenEventAction = (e,ee) => OpenEventAction(e,ee) };
		}
		void OnFillView(GGView view, object item, CancellationToken token)
		{
			item.Match(
				(string it) =>
				{
					view.SubViews.OfType<GGTextView>().First().Text = it;
				},
				(ISNEvent it) =>
				{
					(view as SNEventView).SetModel(it, events, token);
				});
		}
	}
}
