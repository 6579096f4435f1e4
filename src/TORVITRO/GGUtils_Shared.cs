/*
 * Extension and helper methods for the Android side of the app: byte-buffer and native-pointer
 * reads and hex dumps, bitmap decoding and down-scaling, view backgrounds, posting system
 * notifications, point, size and color math, draining a concurrent queue by a predicate, and
 * walking a GGView tree. Most methods stand alone. ResizeToFitIn supplies the scaled dimensions
 * for both image methods, and the IntPtr helpers back the ByteBuffer hex dump. The only shared
 * state is notificationCounter, which CreateAndroidNotification raises on every call to keep its
 * ids apart.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.Views;
using Android.App;
using Android.Media;
using Android.OS;
using Java.Nio;
using Java.Interop;
using PelraNia;
using Bitmap = Android.Graphics.Bitmap;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;

namespace TORVITRO
{
	public static class GGUtils_Shared
	{
		/// <summary>
		/// Static for the whole process and only ever incremented, once per
		/// CreateAndroidNotification call before that call computes its id.
		/// </summary>
		public static int notificationCounter = 0;
		
		#region ByteBuffer
		
		/// <summary>
		/// Copies the whole buffer from index 0 up to its limit, whatever the current position is,
		/// then restores position and limit so the caller sees no change. Example: position 10 and
		/// limit 100 give a 100-byte array and leave the position at 10.
		/// </summary>
		public static byte[] GetAllBytes(this ByteBuffer self)
		{
			var pos = self.Position();
			var limit = self.Limit();
			var bytes = new byte[limit];
			self.Position(0);
			self.Get(bytes);
			self.Position(pos);
			self.Limit(limit);
			return bytes;
		}
		
		/// <summary>
		/// Reads bytesCount bytes of native memory starting at the buffer's current position, so it
		/// depends on the buffer having a direct address; the buffer's position is not moved.
		/// </summary>
		public static string ToHexString(this ByteBuffer self, int bytesCount, string glue = ", ")
		{
			return Add(self.GetDirectBufferAddress(), self.Position()).ToHexString(bytesCount, glue);
		}
		
		#endregion
		
		#region Platform
		
		/// <summary>
		/// The ios argument is never used; the android value is always returned.
		/// </summary>
		public static T Platform<T>(T ios, T android) { return android; }
		
		/// <summary>
		/// Only the android action runs; ios is ignored.
		/// </summary>
		public static void Platform(Action ios, Action android) { android(); }
		
		#endregion
		
		#region Android.Graphics.Color
		
		public static Android.Graphics.Color GetAndroidColor(this System.Drawing.Color color) { return new Android.Graphics.Color(color.R, color.G, color.B, color.A); }
		
		#endregion
		
		#region UIImage
		
		public static object GetNamedImage(string name)
		{
			return GGAndroid.GetNamedBitmap(name);
		}
		
		/// <summary>
		/// Returns null for null bytes or when Android cannot decode them. RGB565 stores two bytes
		/// per pixel and drops alpha, which halves memory compared with the default ARGB8888
		/// config.
		/// </summary>
		public static object GetImage(byte[] bytes)
		{
			if (bytes == null) return null;
			
			var bitmapOptions = new BitmapFactory.Options();
			
			bitmapOptions.InPreferredConfig = Android.Graphics.Bitmap.Config.Rgb565;
			
			var image = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length, bitmapOptions);
			if (image == null) return null;
			
			// Scales down when either side exceeds 2048 and the other side is positive, keeping
			// the aspect ratio. Example: 4096x1024 gives ratios 0.5 and 2, the smaller 0.5 wins,
			// and the result is 2048x512; ToSize truncates any fraction.
			if (image.Width > 2048 && image.Height > 0 || image.Height > 2048 && image.Width > 0)
			{
				var newSize = new SizeF(image.Width, image.Height).ResizeToFitIn(2048, 2048).ToSize();
				
				GGDebug.Trace("IMAGE SCALING " + image.Width + "x" + image.Height + " -> " + newSize.Width + "x" + newSize.Height);
				var newImage = Bitmap.CreateScaledBitmap(image, newSize.Width, newSize.Height, true);
				// The unscaled bitmap is recycled at once, so its pixel memory is released before
				// the scaled one is returned.
				image.Recycle();
				image = newImage;
			}
			
			return image;
		}
		
		/// <summary>
		/// Returns newly encoded bytes only when the decoded image exceeds width or height.
		/// Otherwise the input array comes back unchanged, and the same happens when decoding fails
		/// or any step throws, in which case the exception is logged. Scaling follows
		/// ResizeToFitIn, so the result fits inside width by height with its aspect kept.
		/// </summary>
		public static byte[] ScaleImageToFit(byte[] bytes, int width, int height)
		{
			if (bytes == null) return null;
			
			try
			{
				var bitmapOptions = new BitmapFactory.Options();
				var image = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length, bitmapOptions);
				
				if (image.Width > width && image.Height > 0 || image.Height > height && image.Width > 0)
				{
					var newSize = new SizeF(image.Width, image.Height).ResizeToFitIn(width, height).ToSize();
					
					GGDebug.Trace("ScaleImageToFit " + image.Width + "x" + image.Height + " -> " + newSize.Width + "x" + newSize.Height );
					var newImage = Bitmap.CreateScaledBitmap(image, newSize.Width, newSize.Height, true);
					MemoryStream ms = new MemoryStream();
					// Images with alpha are kept as lossless PNG so transparency survives; opaque
					// ones are encoded as JPEG at quality 80 for a smaller result.
					if (image.HasAlpha)
						newImage.Compress(Bitmap.CompressFormat.Png, 100, ms);
					else
						newImage.Compress(Bitmap.CompressFormat.Jpeg, 80, ms);
					newImage.Recycle();
					image.Recycle();
					return ms.ToArray();
				}
			}
			catch (Exception e)
			{
				GGDebug.LogException(e);
			}
			
			return bytes;
		}
		
		/// <summary>
		/// Maps the view through ToMonad: its Drawable is cast to BitmapDrawable with as, and that
		/// drawable's Bitmap is the result.
		/// </summary>
		public static Bitmap GetBitmap(this ImageView self)
		{
			var bitmap = self.ToMonad()
				.Select(it => it.Drawable as BitmapDrawable)
				.Select(it => it.Bitmap);
			return bitmap;
		}
		
		#endregion

		#region View
		
		/// <summary>
		/// Hands GGUtils.SafeCallAny three alternatives in this order: the Background property, the
		/// older SetBackgroundDrawable call, and a plain fill with defolt.
		/// </summary>
		public static void SafeSetBackground(this View self, Drawable drawable, Android.Graphics.Color defolt)
		{
			GGUtils.SafeCallAny(new Action[]
			{
				delegate
				{
					self.Background = drawable;
				},
				
				delegate
				{
					self.SetBackgroundDrawable(drawable);
				},
				
				delegate
				{
					self.SetBackgroundColor(defolt);
				}
			});
		}

		#endregion

		#region Notifications

		/// <summary>
		/// Posts one notification that reopens MainActivity. nowMs serves as part of the intent
		/// action, as the PendingIntent request code and as the notification id, so each call gets
		/// its own PendingIntent. The channel is created once, and later calls reuse it with the
		/// name and description the first call gave it. If the notification service is missing or
		/// building the intent throws, nothing is posted.
		/// </summary>
		internal static void CreateAndroidNotification(Context activity, string title, string desc, Intent extraIntent, string collapseId)
		{
			notificationCounter++;
			var channelId = "vamobile";
			var manager = activity.GetSystemService(Context.NotificationService) as NotificationManager;
			if (manager == null) return;

			// The time in milliseconds, cut to an int; adding the running counter separates ids
			// for notifications posted within the same millisecond.
			var nowMs = unchecked((int)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) + notificationCounter;

			Intent intent = null;

			try
			{
				intent = new Intent(activity, typeof(MainActivity));
				// Intents that differ only in their extras count as equal for PendingIntent
				// matching, so a distinct action keeps each one separate.
				intent.SetAction("OpenPushNotification#" + nowMs);
				// With SingleTop and ClearTop, an existing MainActivity is brought to the front
				// and anything above it is closed, instead of a second copy being started.
				intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);

				if (extraIntent != null)
				{
					intent.PutExtras(extraIntent);
				}
			}
			catch (Exception)
			{
				return;
			}

			// From API 31 a PendingIntent must declare its mutability, so Mutable is passed there;
			// older versions get UpdateCurrent.
			var pending = PendingIntent.GetActivity(activity, nowMs, intent, (int)Build.VERSION.SdkInt >= 31 ? PendingIntentFlags.Mutable : PendingIntentFlags.UpdateCurrent);

			// A channel's settings take effect only when it is first created, so they are set only
			// when no channel with this id exists yet; title and desc become the channel's visible
			// name and description.
			if (manager.GetNotificationChannel(channelId) == null)
			{
				var importance = NotificationImportance.High;
				var audioAttributes = new AudioAttributes.Builder()
					.SetContentType(AudioContentType.Sonification)
					.SetUsage(AudioUsageKind.Notification)
					.Build();
				var notificationChannel = new NotificationChannel(channelId, title, importance);
				notificationChannel.Description = desc;
				notificationChannel.SetShowBadge(true);
				notificationChannel.LockscreenVisibility = NotificationVisibility.Public;
				notificationChannel.EnableLights(true);
				notificationChannel.EnableVibration(true);
				notificationChannel.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification), audioAttributes);
				manager.CreateNotificationChannel(notificationChannel);
			}

			var builder = new Notification.Builder(activity, channelId);

			var notification = builder
				.SetAutoCancel(true)
				.SetSmallIcon(Resource.Drawable.notification_oneva_icon)
				.SetContentTitle(title)
				.SetContentText(desc)
				.SetContentIntent(pending);
			
			// The tag collapseId and the id nowMs together identify the notification, and Android
			// replaces a shown one only when both match. SetAutoCancel removes it once tapped.
			manager.Notify(collapseId, nowMs, notification.Build());
		}

		#endregion

		#region IntPtr

		/// <summary>
		/// Copies bytesCount bytes from the pointer and prints each as two lowercase hex digits,
		/// joined by glue. Example: bytes 0x0A and 0xFF give "0a, ff". For IntPtr.Zero a marker
		/// string is returned instead of reading memory.
		/// </summary>
		public static string ToHexString(this IntPtr self, int bytesCount, string glue = ", ")
		{
			if (self == IntPtr.Zero) return "<IntPtr.Zero>";
			
			var data = new byte[bytesCount];
			System.Runtime.InteropServices.Marshal.Copy(self, data, 0, bytesCount);
			return String.Join(glue, data.Select(it => it.ToString("x2")).ToArray());
		}
		
		/// <summary>
		/// Same format as the pointer version; Take stops at the end of the array, so a bytesCount
		/// past its length just prints fewer bytes.
		/// </summary>
		public static string ToHexString(this byte[] self, int bytesCount, string glue = ", ")
		{
			if (self == null) return "<null>";
			
			return String.Join(glue, self.Take(bytesCount).Select(it => it.ToString("x2")).ToArray());
		}
		
		public static IntPtr Add(this IntPtr self, int offset)
		{
			return IntPtr.Add(self, offset);
		}
		
		/// <summary>
		/// Reads four bytes, most significant first. Example: 00 00 01 02 gives 258; a first byte
		/// of 0x80 or more makes the int negative.
		/// </summary>
		public static int ReadInt32BigEndian(this IntPtr self)
		{
			var data = new byte[4];
			System.Runtime.InteropServices.Marshal.Copy(self, data, 0, 4);
			// big/little
			return (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | (data[3] << 0);
		}
		
		public static byte ReadByte(this IntPtr self) { return System.Runtime.InteropServices.Marshal.ReadByte(self); }
		
		/// <summary>
		/// Marshal.Copy cannot check native memory, so count must stay within what is readable at
		/// self.
		/// </summary>
		public static byte[] ReadBytes(this IntPtr self, int count)
		{
			var data = new byte[count];
			Marshal.Copy(self, data, 0, count);
			return data;
		}
		
		/// <summary>
		/// Writes the whole array at self, so the target must have room for bytes.Length bytes.
		/// </summary>
		public static void WriteBytes(this IntPtr self, byte[] bytes)
		{
			Marshal.Copy(bytes, 0, self, bytes.Length);
		}

		public static void WriteIntPtr(this IntPtr self, IntPtr data)
		{
			Marshal.WriteIntPtr(self, data);
		}

		#endregion

		#region PointF/SizeF/Color
		
		public static float Distance(this PointF self, PointF other)
		{
			var dx = self.X - other.X;
			var dy = self.Y - other.Y;
			return (float)Math.Sqrt(dx * dx + dy * dy);
		}
		
		public static float Length(this PointF self)
		{
			return (float)Math.Sqrt(self.X * self.X + self.Y * self.Y);
		}
		
		public static PointF Plus(this PointF self, PointF other)
		{
			var x = self.X + other.X;
			var y = self.Y + other.Y;
			return new PointF(x, y);
		}
		
		public static PointF Minus(this PointF self, PointF other)
		{
			var x = self.X - other.X;
			var y = self.Y - other.Y;
			return new PointF(x, y);
		}
		
		public static SizeF Multiply(this SizeF self, float factor)
		{
			return new SizeF(self.Width * factor, self.Height * factor);
		}

		public static PointF Multiply(this PointF self, float factor)
		{
			return new PointF(self.X * factor, self.Y * factor);
		}
		
		/// <summary>
		/// Returns the largest size with the w:h aspect that fits inside self. Example: self 100x50
		/// with w 4 and h 3 gives ratios 25 and 16.67, so the result is about 66.7x50.
		/// </summary>
		public static SizeF ReaspectDown(this SizeF self, float w, float h)
		{
			var ratioX = self.Width / w;
			var ratioY = self.Height / h;
			var ratio = GGUtils.Min(ratioX, ratioY);
			return new SizeF(w * ratio, h * ratio);
		}
		
		/// <summary>
		/// Multiplies self by the smaller of the two ratios so it fits within w by h with its
		/// aspect kept; it also scales up when self is smaller than the target.
		/// </summary>
		public static SizeF ResizeToFitIn(this SizeF self, float w, float h)
		{
			var ratioX = w / self.Width;
			var ratioY = h / self.Height;
			var ratio = GGUtils.Min(ratioX, ratioY);
			return new SizeF(self.Width * ratio, self.Height * ratio);
		}
		
		/// <summary>
		/// Blends each channel, alpha included, as self*(1-t)+other*t, then truncates and clamps to
		/// 0..255, so a t outside 0..1 cannot push a channel out of range. Example: black to white
		/// at t 0.5 gives 127 per channel.
		/// </summary>
		public static Color Lerp(this Color self, Color other, float t)
		{
			var m = 1.0f - t;
			
			return Color.FromArgb
			(
				GGUtils.Clamp((int)(self.A * m + other.A * t), 0, 255),
				GGUtils.Clamp((int)(self.R * m + other.R * t), 0, 255),
				GGUtils.Clamp((int)(self.G * m + other.G * t), 0, 255),
				GGUtils.Clamp((int)(self.B * m + other.B * t), 0, 255)
			);
		}
		
		/// <summary>
		/// Keeps red, green and blue and replaces only alpha.
		/// </summary>
		public static Color WithAlpha(this Color self, int alpha)
		{
			return Color.FromArgb(alpha, self);
		}

		#endregion

		#region ConcurrentQueue
		
		/// <summary>
		/// Removes items from the head while func accepts them and returns them in queue order. An
		/// empty queue or a rejected head gives an empty array, never null. func runs twice for
		/// each item taken, once on the peeked value and once on the dequeued one, so any side
		/// effects in func happen twice.
		/// </summary>
		public static T[] DequeueWhile<T>(this ConcurrentQueue<T> self, Func<T, bool> func)
		{
			// Created only when the first item is taken, so a call that takes nothing allocates no
			// list.
			var dequeue = default(List<T>);;
			
			while (true)
			{
				var result = default(T);
				
				if (!self.TryPeek(out result))
					break;
				
				if (!func(result))
					break;
				
				// Another consumer may have taken the head since the peek; a failed TryDequeue
				// just loops back and peeks again.
				if (self.TryDequeue(out result))
				{
					if (!func(result))
					{
						// The head changed after the peek; the item goes back rather than being lost.
						self.Enqueue(result);
						break;
					}
					
					if (dequeue == null) dequeue = new List<T>();
					
					dequeue.Add(result);
				}
			}
			
			return dequeue == null ? new T[0] : dequeue.ToArray();
		}

		/// <summary>
		/// Same as the unbounded version, but stops once maxCount items are taken. The count is
		/// checked after each add, so a maxCount of zero or less still takes one accepted item.
		/// </summary>
		public static T[] DequeueWhile<T>(this ConcurrentQueue<T> self, Func<T, bool> func, int maxCount)
		{
			var dequeue = default(List<T>);;
			
			while (true)
			{
				var result = default(T);
				
				if (!self.TryPeek(out result))
					break;
				
				if (!func(result))
					break;
				
				if (self.TryDequeue(out result))
				{
					if (!func(result))
					{
						// The head changed after the peek; the item goes back rather than being lost.
						self.Enqueue(result);
						break;
					}
					
					if (dequeue == null) dequeue = new List<T>();
					
					dequeue.Add(result);
					
					if (dequeue.Count >= maxCount)
						break;
				}
			}
			
			return dequeue == null ? new T[0] : dequeue.ToArray();
		}
		
		#endregion

		#region GGUtils.ui as extension methods
		
		/// <summary>
		/// Returns the first T in breadth-first order, starting with self, so self is returned if
		/// it is a T; returns null when nothing matches.
		/// </summary>
		public static T Find<T>(this GGView self) where T : GGView
		{
			return self.Descendants().OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// Lazy breadth-first walk: self first, then each level of SubViews in collection order.
		/// Nothing is visited until the sequence is enumerated.
		/// </summary>
		public static IEnumerable<GGView> Descendants(this GGView self)
		{
			var queue = new Queue<GGView>();
			queue.Enqueue(self);
			while (queue.Count > 0)
			{
				var current = queue.Dequeue();
				yield return current;
				foreach (var view in current.SubViews) queue.Enqueue(view);
			}
		}
		
		#endregion

		#region Task

		/// <summary>
		/// Extension form of GGUtils.DoNotAwait, usable at the end of a call chain.
		/// </summary>
		public static void DoNotAwait(this System.Threading.Tasks.Task task)
		{
			GGUtils.DoNotAwait(task);
		}

		#endregion

		#region IDisposable
		
		/// <summary>
		/// Adds self to composite and returns it, so creating and registering fit in one
		/// expression.
		/// </summary>
		public static T DisposeWith<T>(this T self, ICollection<IDisposable> composite) where T : IDisposable
		{
			composite.Add(self);
			return self;
		}

		#endregion
	}
}
