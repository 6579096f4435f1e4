/*
 * A GGView whose picture is drawn by subclasses. The nested Android view forwards each of its
 * draws to the owner's virtual OnDraw through a GGAndroidGraphics wrapper over the canvas, a
 * GGGesture registered in the constructor routes touches to the virtual OnTouches, and every size
 * change requests a fresh draw.
 */
using System;
using System.Drawing;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using System.Reactive;
using System.Reactive.Linq;
using Android.Views;

namespace TORVITRO;

public class GGCustomView : GGView
{
	class CustomView : View
	{
		GGCustomView owner;

		public CustomView (Context context, GGCustomView owner) : base(context)
		{
			this.owner = owner;
			// Renders this view into a hardware layer.
			SetLayerType (LayerType.Hardware, null); 
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw (canvas);

			// Subclass drawing runs through GGUtils.SafeCall, wrapped in a new GGAndroidGraphics
			// for each draw.
			GGUtils.SafeCall (() => {
				var graphics = new GGAndroidGraphics (canvas);
				this.owner.OnDraw (graphics);
			});

		}
	}

	readonly CustomView nativeView;
	readonly Boolean catchTouches;

	public GGCustomView(float width, float height, bool catchTouches) : base(width, height)
	{
		this.catchTouches = catchTouches;

		// Built here, before the base class asks for it through CreateAndroidView.
		this.nativeView = new CustomView(Context, this);

		var gesture = new GGGesture();
		gesture.Touching += OnTouches;
		this.Gestures.Add(gesture);
	}

	protected override global::Android.Views.View CreateAndroidView()
	{
		return this.nativeView;
	}

	/// <summary>
	/// Asks for OnDraw to run again; callable from any thread
	/// </summary>
	public void Invalidate()
	{
		// PostInvalidate queues the redraw onto the UI thread, which is why no thread check is
		// needed.
		this.nativeView.PostInvalidate();
	}

	protected virtual void OnDraw(System.Drawing.Graphics g)
	{
	}

	protected virtual void OnTouches(GGTouch[] touches)
	{
	}

	protected override void OnSizeChanged(object sender, GGView.SizeEventArgs e)
	{
		base.OnSizeChanged(sender, e);
		
		// Redraws at the new size.
		Invalidate();
	}
}
