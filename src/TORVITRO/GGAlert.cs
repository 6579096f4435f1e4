/*
 * Shows a platform alert dialog built from the public text fields and hands back the user's choice
 * as a task. GetResult builds the dialog on GGDirector.Instance.Activity, and the shared
 * TaskCompletionSource completes with true for the positive button, false for the negative one, or
 * as cancelled when the nested CancelListener sees the dialog dismissed. The source is created
 * once per instance, so only the first outcome counts and later calls return the same task.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace TORVITRO;

public class GGAlert
{
	public String Icon;
	public String Title;
	public String Message;
	public String PositiveButton;
	public String NegativeButton;

	/// <summary>
	/// Try-methods are used on it, so a second outcome after the first is ignored instead of
	/// throwing.
	/// </summary>
	readonly TaskCompletionSource<Boolean> completion = new TaskCompletionSource<Boolean>();

	public Task<Boolean> GetResult()
	{
		var builder = new AlertDialog.Builder(GGDirector.Instance.Activity);
		builder.SetCancelable(true);

		builder.SetOnCancelListener (new CancelListener (this));
		builder.SetTitle (Title);
		builder.SetMessage (Message);

		// A button is added only when its text is non-empty, so with neither text set the task can
		// finish only through cancellation.
		if (!string.IsNullOrEmpty (PositiveButton))
			builder.SetPositiveButton (PositiveButton, (s, e) => completion.TrySetResult (true));

		if (!string.IsNullOrEmpty (NegativeButton))
			builder.SetNegativeButton (NegativeButton, (s, e) => completion.TrySetResult (false));

		if (!string.IsNullOrEmpty (Icon))
			builder.SetIcon (new BitmapDrawable (GGUtils_Shared.GetNamedImage (Icon)));

		var dialog = builder.Show ();

		dialog.ToMonad().
		       Select(it => it.FindViewById(global::Android.Resource.Id.Title) as TextView).
		       Do(it => it.Gravity = GravityFlags.Center);

		dialog.ToMonad().
		       Select(it => it.FindViewById(global::Android.Resource.Id.Message) as TextView).
		       Do(it => it.Gravity = GravityFlags.Center);

		dialog.Show();

		return completion.Task;
	}

	class CancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
	{
		readonly GGAlert owner;
		internal CancelListener(GGAlert owner)
		{
			this.owner = owner;
		}

		public void OnCancel (IDialogInterface dialog)
		{
			// Awaiting a cancelled task throws TaskCanceledException, so callers must handle that
			// case as well as true and false.
			this.owner.completion.TrySetCanceled ();
		}
	}
}
