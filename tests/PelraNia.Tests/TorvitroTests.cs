/*
 * Checks rules of the TORVITRO view framework: layout, recycler lists, switch and slider input,
 * plus a few byte, image and queue helpers. OnUi starts the main looper and creates the director's
 * activity once. It then runs each view-building lambda on that thread through Send and returns
 * the result, so views are built on the UI thread while asserts run on the test thread. The last
 * three tests touch no view and call the helpers directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Android.OS;
using Android.Views;
using Android.Widget;
using TORVITRO;
using Xunit;

namespace PelraNia.Tests
{
	/// <summary>
	/// The rules of the app's view framework (TORVITRO) that no screen of a job shows on plain input,
	/// run in this process on a UI thread of the Android stand-in.
	/// </summary>
	public class TorvitroTests
	{
		/// <summary>
		/// Guards the one-time start, so tests running in parallel neither start the main thread
		/// twice nor create the activity twice.
		/// </summary>
		static readonly object started = new object();

		/// <summary>
		/// Runs the function on the UI thread, with the framework's activity set, as the app's views are built.
		/// </summary>
		static T OnUi<T>(Func<T> func)
		{
			lock (started)
				if (GGDirector.Instance.Activity == null)
				{
					if (Looper.MainLooper == null)
						Looper.StartMainThread();
					Looper.MainLooper.Send(() => GGDirector.Instance.Activity_OnCreate(new PermissionsActivity(), null));
				}
			return Looper.MainLooper.Send(func);
		}

		class HalfAsHigh : GGView
		{
			public HalfAsHigh() : base(100, 100) { }
			/// <summary>
			/// The measured height is half of the width given, so the child's height shows which
			/// width the stack measured it at.
			/// </summary>
			public override float MeasureHeight(float width) { return width / 2; }
		}

		[Fact]
		public void AViewWithNoAutoresizingKeepsItsPlaceAndSizeWhenItsParentGrows()
		{
			var child = OnUi(() =>
			{
				var parent = new GGView(100, 100);
				var view = new GGView(50, 50) { Position = new PointF(10, 10) };
				parent.SubViews.Add(view);
				// The parent grows by 30 in width and 60 in height; the child's bounds must stay
				// as set.
				parent.Size = new SizeF(130, 160);
				return view;
			});
			Assert.Equal(new RectangleF(10, 10, 50, 50), child.Bounds);
		}

		[Fact]
		public void AVerticalStackMeasuresAChildAtItsWidthInsideItsMargins()
		{
			var child = OnUi(() =>
			{
				var stack = new GGStackView(GGOrientation.Vertical, 100, 100);
				var view = new HalfAsHigh { Margin = new GGThickness(10, 0) };
				stack.SubViews.Add(view);
				return view;
			});
			// The stack is 100 wide; minus 10 of margin on each side, the child is 80 wide, and
			// half of that gives a height of 40.
			Assert.Equal(new SizeF(80, 40), child.Size);
		}

		static GGRecyclerView Rows(IList<object> items)
		{
			// Every row is a 10 by 10 view, and binding does nothing.
			var list = new GGRecyclerView(GGOrientation.Vertical, () => new GGView(10, 10), (view, item, token) => { });
			// Rows 10 high, one under the other.
			list.Layout = new GGRecyclerView.CustomLayoutBuilder((size, holders) =>
			{
				for (var i = 0; i < holders.Count; i++)
				{
					holders[i].Position = new PointF(0, i * 10);
					holders[i].Size = new SizeF(size.Width, 10);
				}
				return new SizeF(size.Width, holders.Count * 10);
			});
			list.ItemsSource = (System.Collections.IList)items;
			return list;
		}

		[Fact]
		public void ARecyclerViewShowsTheItemsAddedToItsListWhenTheListIsAssignedAgain()
		{
			var height = OnUi(() =>
			{
				var items = new List<object> { "a" };
				var list = Rows(items);
				items.Add("b");
				// The same list object is assigned again after the Add. Two rows of 10 make a
				// content height of 20.
				list.ItemsSource = items;
				return list.ContentSize.Height;
			});
			Assert.Equal(20, height);
		}

		[Fact]
		public void ARecyclerViewScrolledToTheEndStaysAtTheEndWhenItGrowsTaller()
		{
			var offset = OnUi(() =>
			{
				var items = new List<object>();
				for (var i = 0; i < 40; i++)
					items.Add(i);
				var list = Rows(items);
				var density = Android.App.Host.Density;
				// Laying out the native view in pixels, scaled by density, gives the list a 100
				// high viewport before it is scrolled.
				list.NativeView.Layout(0, 0, (int)(100 * density), (int)(100 * density));
				// 40 rows of 10 make 400 of content. An offset of 300 in a 100 high viewport is
				// the end.
				list.ContentOffset = new PointF(0, 300);
				list.Size = new SizeF(100, 150);
				return list.ContentOffset.Y;
			});
			// 400 of rows in 150 end at 250.
			Assert.Equal(250, offset);
		}

		[Fact]
		public void ASwitchWithoutACallbackReportsTheStateTheUserToggledItTo()
		{
			var isChecked = OnUi(() =>
			{
				// No callback is passed.
				var view = new GGSwitchView(false, null);
				((Switch)view.NativeView.GetChildAt(0)).PerformClick();
				return view.IsChecked;
			});
			Assert.True(isChecked);
		}

		[Fact]
		public void ASliderTouchedWithTwoFingersFollowsTheFirst()
		{
			var value = OnUi(() =>
			{
				var slider = new GGSliderView();
				var density = Android.App.Host.Density;
				// Fingers at 75 and 200 of the 300 wide slider: the first gives (75 - 25) / 250.
				slider.Gestures[0].OnTouchEvent(slider, new MotionEvent(MotionEventActions.PointerDown, 1, new[] { 0, 1 }, new[] { 75 * density, 200 * density }, new[] { 25 * density, 25 * density }));
				return slider.Value;
			});
			// Compared to three decimal places.
			Assert.Equal(0.2f, value, 3);
		}

		[Fact]
		public void AllBytesOfABufferReadFromItsStartWhateverItsPosition()
		{
			var buffer = Java.Nio.ByteBuffer.Wrap(new byte[] { 1, 2, 3, 4 });
			// After moving the position to 2, the helper must still return all four bytes and
			// leave the position at 2.
			buffer.Position(2);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer.GetAllBytes());
			Assert.Equal(2, buffer.Position());
		}

		[Fact]
		public void BytesThatAreNoPictureGiveNoImage()
		{
			// Four bytes that form no picture give null rather than an exception.
			Assert.Null(GGUtils_Shared.GetImage(new byte[] { 1, 2, 3, 4 }));
		}

		[Fact]
		public void AnItemDequeuedAfterAnotherConsumerTookTheHeadStaysQueued()
		{
			// Runs once without a cap and once with a cap of 3, covering both DequeueWhile
			// overloads.
			foreach (var maxCount in new int?[] { null, 3 })
			{
				var queue = new ConcurrentQueue<int>(new[] { 1, 100 });
				var taken = false;
				// Another consumer takes the head, 1, between the peek and the dequeue.
				Func<int, bool> due = it =>
				{
					int head;
					if (!taken)
						taken = queue.TryDequeue(out head);
					return it < 10;
				};
				// The predicate accepts the head, 1, but the other consumer removes 1 first. The
				// next head, 100, fails the predicate, so nothing is returned and 100 stays
				// queued.
				var dequeued = maxCount == null ? queue.DequeueWhile(due) : queue.DequeueWhile(due, maxCount.Value);
				Assert.Empty(dequeued);
				Assert.Equal(new[] { 100 }, queue.ToArray());
			}
		}
	}
}
