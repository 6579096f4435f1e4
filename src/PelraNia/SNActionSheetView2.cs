/*
 * Shows a modal list of choices over the whole screen and hands back the picked item through a
 * task. The generic Show turns each source item into an icon, text and item triple. The private
 * Show finds the topmost view and adds a full-size sheet holding a grid with an optional title row
 * and one button per item. If an image task is given, a tappable picture is added once that task
 * finishes. Tapping a row completes the task with that row's item, and tapping the sheet's own
 * surface cancels it; either way Hide then animates the sheet out and detaches it. A static
 * timestamp rejects calls that come within half a second of the previous one.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using TORVITRO;

namespace PelraNia
{
	public class SNActionSheetView2 : GGButtonView
	{
		/// <summary>
		/// Height of every action row, so the list part of the grid is itemCount * 56 high.
		/// </summary>
		const float itemHeight = 56;

		readonly GGView gridView;
		readonly GGView actionsList;
		/// <summary>
		/// The same source whose Task the caller awaits; TrySet calls mean whichever of tap or
		/// cancel comes first decides the result.
		/// </summary>
		readonly TaskCompletionSource<object> completion;

		/// <summary>
		/// Shared by all sheets: the earliest moment another sheet may open.
		/// </summary>
		static DateTime last = DateTime.MinValue;

		public static Task<T> Show<T>(GGView owner, IList<T> source, Func<T, string> icon, Func<T, string> text, Task<byte[]> image = null)
		{
			return Show(owner, null, source, icon, text, image);
		}

		async public static Task<T> Show<T>(GGView owner, string title, IList<T> source, Func<T, string> icon, Func<T, string> text, Task<byte[]> image = null)
		{
			// Each row is {icon, text, item}; the item is the code passed back on tap.
			var iconsTextsCodes = new object[source.Count][];
			for (int i = 0; i < iconsTextsCodes.Length; ++i)
			{
				var item = source[i];
				iconsTextsCodes[i] = new object[] { icon.Invoke(item), text.Invoke(item), item };
			}
			// If the sheet was cancelled, awaiting the task throws a cancellation exception
			// instead of reaching the cast.
			return (T)await SNActionSheetView2.Show(owner, title, image, iconsTextsCodes);
		}

		static Task<object> Show(GGView owner, string title, Task<byte[]> image, params object[][] iconsTextsCodes)
		{
			var completion = new TaskCompletionSource<object>();
			// Example: a call at time t sets last to t+0.5 s, so a call at t+0.3 s gets an
			// already-cancelled task, while one at t+0.6 s proceeds.
			if (last > DateTime.Now)
			{
				completion.TrySetCanceled();
				return completion.Task;
			}
			last = DateTime.Now.AddSeconds(0.5);

			// Climbs to the topmost ancestor so the sheet is sized to and covers the whole root,
			// not just the owner.
			var root = owner;
			while (root.SuperView != null)
			{
				root = root.SuperView;
			}
			GGDebug.Assert(root is GGRootView, "owner does not have root view");
			var width = root.Size.Width;
			var height = root.Size.Height;
			SNActionSheetView2 sheetView;
			root.SubViews.Add(sheetView = new SNActionSheetView2(completion, title, iconsTextsCodes.Length, width, height));

			foreach (var item in iconsTextsCodes)
			{
				sheetView.AddButton(item[0] as string, item[1] as string, item[2]);
			}

			if (image != null)
			{
				// The image acts like a tap on the first item; with no items the code is null.
				var defaultCode = iconsTextsCodes.Select(it => it[2]).FirstOrDefault();
				Action defaultAction = () => sheetView.OnItemTap(defaultCode);
				// Runs only if the image task ran to completion, and on the UI scheduler; a
				// faulted or cancelled image adds nothing.
				image.ContinueWith
				(
					task =>
					{
						var imageWidth = 200;
						// Space left above the grid. Example: sheet height 800, grid 168 (three
						// rows, no title) gives 800-56-40-168-16 = 520, centred at y = 76+260 =
						// 336.
						var contentHeight = sheetView.Size.Height - itemHeight - 40 - sheetView.gridView.Size.Height - 16;
						sheetView.SubViews.Add(
							new GGView(imageWidth, contentHeight)
							{
								Center = new PointF(sheetView.Size.Width / 2, 76 + contentHeight / 2),
								AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Height,
								SubViews =
								{
									new GGView(200, 200)
									{
										Center = new PointF(imageWidth/2, contentHeight/2),
										AutoresizingMask = Autoresizing.LeftRightTopBottom,
										BackgroundColor = Color.White,
										CornerRadius = 5
									},
									new GGImageView(190, 190)
									{
										Center = new PointF(imageWidth/2, contentHeight/2),
										AutoresizingMask = Autoresizing.LeftRightTopBottom,
										ImageSource = new GGImageSource(task.Result),
										BackgroundColor = Color.Gray
									},
									new GGButtonView(200, 200)
									{
										Center = new PointF(imageWidth/2, contentHeight/2),
										AutoresizingMask = Autoresizing.LeftRightTopBottom,
										Action = defaultAction
									}
								}
							}
						);
					},
					CancellationToken.None,
					TaskContinuationOptions.OnlyOnRanToCompletion,
					GGDirector.UIScheduler
				);
			}

			return completion.Task;
		}

		/// <summary>
		/// The sheet is itself a button filling the root, and its own tap action is the cancel
		/// handler.
		/// </summary>
		SNActionSheetView2(TaskCompletionSource<object> completion, string title, int itemCount, float width, float height) : base(width, height, null)
		{
			this.completion = completion;

			this.Center = new PointF(width / 2, height / 2);
			this.AutoresizingMask = Autoresizing.WidthHeight;
			this.Action = OnCancelTap;
			// At most 320 wide, and 8 short of the edge on each side for narrow roots: width 300
			// gives 284.
			var gridWidth = Math.Min(320, width - 16);
			var gridHeight = itemCount * itemHeight;

			var titleHeight = string.IsNullOrEmpty(title) ? 0 : 60;
			var cellSize = 100;

			gridHeight += titleHeight;

			// The grid starts centred at height + gridHeight/2, fully below the bottom edge, until
			// OnIsDisplayChanged slides it in. Row 0 has the title height (0 without a title), and
			// row 1 holds the action list.
			SubViews.Add(
				this.gridView = new GGGridView(gridWidth, gridHeight)
				{
					Center = new PointF(width / 2, height + gridHeight / 2),
					AutoresizingMask = Autoresizing.Left | Autoresizing.Right | Autoresizing.Top,
					BackgroundColor = Color.White,
					CornerRadius = 4,
					RowDefinitions = new GGGridLength[] { titleHeight, null },
					Cells =
					{
						{
							new GGTextView(title, cellSize, cellSize)
							{
								TextColor = Color.Black,
								TextSize = 14,
								TextAlign = TORVITRO.TextAlign.Center,
								TextLineAlign = TORVITRO.TextLineAlign.Top,
							},
							0, 0
						},
						{
							this.actionsList = new GGView(cellSize, cellSize),
							0, 1
						},
					}
				}
			);
		}

		/// <summary>
		/// Rows stack by the current child count: the third row sits at y = 112. The top divider is
		/// hidden on the first row.
		/// </summary>
		void AddButton(string icon, string text, object code)
		{
			var count = actionsList.SubViews.Count;
			actionsList.SubViews.Add(
				new GGButtonView(actionsList.Size.Width, itemHeight, () => OnItemTap(code))
				{
					Position = new PointF(0, itemHeight * count),
					AutoresizingMask = Autoresizing.WidthBottom,
					SubViews =
					{
						new GGImageView(24, 24) { Center = new PointF(25, 28), AutoresizingMask = Autoresizing.RightBottom, TintColor = Color.Black, ImageSource = icon },
						new GGTextView("", actionsList.Size.Width - 16, itemHeight)
						{
							Position = new PointF(48, 0),
							AutoresizingMask = Autoresizing.WidthHeight,
							TextAlign = TORVITRO.TextAlign.Left,
							Text = text
						},
						new GGView(actionsList.Size.Width, 1)
						{
							Position = new PointF(0, 0),
							BackgroundColor = Color.FromArgb(220, 220, 220),
							Visible = count != 0
						}
					}
				}
			);
		}

		protected override void OnIsDisplayChanged()
		{
			base.OnIsDisplayChanged();

			if (IsDisplay)
			{
				var contentHeight = gridView.Size.Height;

				// Fades the backdrop from alpha 0 to 63 black and slides the grid up to rest 16
				// above the bottom edge, both over 0.2 s.
				var anim1 = new GGAnimation(0.2f, (t, v) => v.BackgroundColor = Color.FromArgb((int)t.Lerp(0, 63), Color.Black));
				anim1.Start(this);

				var anim2 = new GGAnimation(0.2f, (t, v) => v.Center = new PointF(Size.Width / 2, t.Lerp(Size.Height + contentHeight / 2, Size.Height - contentHeight / 2 - 16)));
				anim2.Start(gridView);
			}
		}

		void OnItemTap(object code)
		{
			completion.TrySetResult(code);
			Hide();
		}

		void OnCancelTap()
		{
			completion.TrySetCanceled();
			Hide();
		}

		/// <summary>
		/// Reverses the show animations, continuing the grid to 16 below the edge, then detaches
		/// the sheet. Because this is async void, exceptions are caught and logged here.
		/// </summary>
		async void Hide()
		{
			try
			{
				var contentHeight = gridView.Size.Height;
				var anim1 = new GGAnimation(0.2f, (t, v) => v.BackgroundColor = Color.FromArgb((int)t.Lerp(63, 0), Color.Black));
				var anim2 = new GGAnimation(0.2f, (t, v) => v.Center = new PointF(Size.Width / 2, t.Lerp(Size.Height - contentHeight / 2 - 16, Size.Height + contentHeight / 2 + 16)));
				await GGUtils.WhenAll(anim1.Start(this), anim2.Start(gridView));

				if (SuperView != null) SuperView.SubViews.Remove(this);
			}
			catch (Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}
    }
}
