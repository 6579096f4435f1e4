/*
 * Static helpers used across the app. They cover date formatting with zone offsets and relative
 * ages, Android calls for dialing, picking a contact's numbers and saving images to the gallery,
 * and drawing SVG shapes onto JPEG bytes. They also parse colors, pick and persist a channel's
 * stream, retry snapshots and manage page lifetimes. The only shared state is the settings store,
 * which holds the largest-resolution flag and a per-channel pixel count that GetDefaultStream and
 * SetDefaultStream read and write. The byte-array RenderSvg parses shapes through the string
 * RenderSvg, which passes normalized coordinates to callbacks that scale them back to bitmap
 * pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using AndroidX.Core.Content;
using TORVITRO;
using PelraNia.Interfaces;
using static TORVITRO.GGUtils;
using Monitor = System.Threading.Monitor;
using Number = System.Double;
using Version = System.Version;
using Task = System.Threading.Tasks.Task;
using Timer = System.Threading.Timer;
using System.Timers;
using Exception = System.Exception;
using String = System.String;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;
using Bitmap = Android.Graphics.Bitmap;
using Uri = System.Uri;
using Environment = System.Environment;
using DateTime = System.DateTime;
using Object =System.Object;
using TimeSpan = System.TimeSpan;
using Action = System.Action;
using Debug = System.Diagnostics.Debug;

namespace PelraNia
{
	public static class SNUtils
	{
		/// <summary>
		/// Persistent store read by IsDefaultResolutionBiggest and by the per-channel stream keys,
		/// so choices survive between calls.
		/// </summary>
		private static GGSettings settings = new GGSettings("SNUtils");
		
		/// <summary>
		/// Only sets the fallback target when a channel has no stored pixel count: true targets
		/// 100000000 pixels, which favors the largest stream, and false targets 0, which favors the
		/// smallest.
		/// </summary>
		public static bool IsDefaultResolutionBiggest
		{
			get { return settings.GetBool("IsDefaultResolutionBiggest", false); }
			set { settings.PutBool("IsDefaultResolutionBiggest", value); }
		}

		/// <summary>
		/// Rounds down to a whole multiple of timeSpan counted on UtcTicks, so with an offset that
		/// is not a multiple of the span the local clock shows an unaligned value. A zero span
		/// returns the input unchanged instead of dividing by zero.
		/// </summary>
		public static DateTimeOffset Truncate(this DateTimeOffset dateTime, TimeSpan timeSpan)
		{
			if (timeSpan == TimeSpan.Zero) return dateTime;
			return dateTime.AddTicks(-(dateTime.UtcTicks % timeSpan.Ticks));
		}
		
		/// <summary>
		/// Elapsed time since the UTC Unix epoch; it is negative for earlier dates.
		/// </summary>
		public static TimeSpan From1970(this DateTimeOffset self)
		{
			return self - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
		}

		/// <summary>
		/// Each cast truncates toward zero, and checks run from days down to minutes. For 26 hours
		/// TotalDays is 1.08, which gives "1 day ago"; 50 hours gives "2 days ago"; 59 seconds
		/// gives "now". A future date makes every value negative and also falls through to "now".
		/// </summary>
		public static string DateTimeToRelativeString(DateTimeOffset date)
		{
			var v = DateTimeOffset.Now - date;
			if ((int) v.TotalDays > 1) return (int) v.TotalDays + " " + Localization.T("days ago");
			if ((int) v.TotalDays == 1) return (int) v.TotalDays + " " + Localization.T("day ago");
			if ((int) v.TotalHours > 1) return (int) v.TotalHours + " " + Localization.T("hours ago");
			if ((int) v.TotalHours == 1) return (int) v.TotalHours + " " + Localization.T("hour ago");
			if ((int) v.TotalMinutes > 1) return (int) v.TotalMinutes + " " + Localization.T("minutes ago");
			if ((int) v.TotalMinutes == 1) return (int) v.TotalMinutes + " " + Localization.T("minute ago");
			return Localization.T("now");
		}
		
		public static string ToEventDateString(this DateTimeOffset date)
		{
			// Converts now into the date's own offset so the Today and Yesterday tests use the
			// same wall clock as the date. Only day and month are compared, so a date one year
			// back also reads as Today.
			var now = DateTimeOffset.Now.ToOffset(date.Offset);
			return date.ToString("dd MMM").Replace(now.ToString("dd MMM"), Localization.T("Today")).Replace(now.AddDays(-1).ToString("dd MMM"), Localization.T("Yesterday"));
		}

		public static string ToEventShortString(this DateTimeOffset self)
		{
			// Today's day-month becomes empty and is filtered out below, yesterday's is localized,
			// and a trailing '.' left by abbreviated month names is trimmed. The comparison uses
			// the device's local Now, not the date's offset.
			var d = self.ToString("dd MMM").Replace(DateTimeOffset.Now.ToString("dd MMM"), "").Replace(DateTimeOffset.Now.AddDays(-1).ToString("dd MMM"), Localization.T("Yesterday")).TrimEnd('.');
			var t = self.ToString("HH:mm");
			string z = null;
			// A zone suffix is added only when the offset differs from the local base offset,
			// which ignores daylight saving. +03:00 gives "+03" and +05:30 gives "+05:30". For
			// -03:30 the sign comes from Hours formatting as "-03", and the negated minutes add
			// ":30".
			if (self.Offset != TimeZoneInfo.Local.BaseUtcOffset)
			{
				z = (self.Offset < TimeSpan.Zero ? "" : "+") + self.Offset.Hours.ToString("00");
				if (self.Offset.Minutes > 0) z += ":" + self.Offset.Minutes.ToString("00");
				else if (self.Offset.Minutes < 0) z += ":" + (-self.Offset.Minutes).ToString("00");
			}
			// Empty parts are dropped, so an event today in the local offset yields just "14:05".
			return (new[] {d, t, z}).Where(it => !string.IsNullOrEmpty(it)).JoinStrings(", ");
		}

		public static string ToEventLongTwoString(this DateTimeOffset self)
		{
			// Long form: keeps seconds, skips the dot trim, joins with a bare comma and appends
			// the relative age on a second line.
			var d = self.ToString("dd MMM").Replace(DateTimeOffset.Now.ToString("dd MMM"), "").Replace(DateTimeOffset.Now.AddDays(-1).ToString("dd MMM"), Localization.T("Yesterday"));
			var t = self.ToString("HH:mm:ss");
			string z = null;
			if (self.Offset != TimeZoneInfo.Local.BaseUtcOffset)
			{
				z = (self.Offset < TimeSpan.Zero ? "" : "+") + self.Offset.Hours.ToString("00");
				// Only positive minutes are appended here, so -03:30 shows as "-03".
				if (self.Offset.Minutes > 0) z += ":" + self.Offset.Minutes.ToString("00");
			}
			return (new[] {d, t, z}).Where(it => !string.IsNullOrEmpty(it)).JoinStrings(",") + "\n(" + DateTimeToRelativeString(self) + ")";
		}

		public static DateTime Truncate(this DateTime dateTime, TimeSpan timeSpan)
		{
			if (timeSpan == TimeSpan.Zero) return dateTime;
			// Uses raw Ticks, so alignment follows whatever Kind the DateTime carries.
			return dateTime.AddTicks(-(dateTime.Ticks % timeSpan.Ticks));
		}
		
		public static TimeSpan From1970(this DateTime self)
		{
			// DateTime subtraction ignores Kind, so self's ticks are measured as if they were UTC.
			return self - new DateTime(1970, 1, 1, 0, 0, 0);
		}

		public static string DateTimeToRelativeString(DateTime date)
		{
			// ToUniversalTime treats Unspecified as local, so an unspecified value is shifted by
			// the device offset before the age is taken.
			var v = DateTime.UtcNow - date.ToUniversalTime();
			if ((int) v.TotalDays > 1) return (int) v.TotalDays + " " + Localization.T("days ago");
			if ((int) v.TotalDays == 1) return (int) v.TotalDays + " " + Localization.T("day ago");
			if ((int) v.TotalHours > 1) return (int) v.TotalHours + " " + Localization.T("hours ago");
			if ((int) v.TotalHours == 1) return (int) v.TotalHours + " " + Localization.T("hour ago");
			if ((int) v.TotalMinutes > 1) return (int) v.TotalMinutes + " " + Localization.T("minutes ago");
			if ((int) v.TotalMinutes == 1) return (int) v.TotalMinutes + " " + Localization.T("minute ago");
			return Localization.T("now");
		}
		
		public static string ToEventDateString(this DateTime self, TimeSpan offset)
		{
			// new DateTimeOffset(self) takes offset zero for Utc and the local offset otherwise,
			// and ToOffset then moves the same instant to the target offset.
			return ToEventDateString(new DateTimeOffset(self).ToOffset(offset));
		}

		public static string ToEventDateString(this DateTime self, Func<DateTime, TimeSpan> funcOffset)
		{
			// The offset is computed from the value itself, so a zone rule that varies by date
			// applies to this exact instant.
			return ToEventDateString(new DateTimeOffset(self).ToOffset(funcOffset(self)));
		}

		public static string ToEventShortString(this DateTime self, TimeSpan offset)
		{
			return ToEventShortString(new DateTimeOffset(self).ToOffset(offset));
		}

		public static string ToEventLongTwoString(this DateTime self, ISNZone zone)
		{
			// Resolves the zone's offset at this instant and formats through the TimeSpan
			// overload.
			return ToEventLongTwoString(self, zone.GetUtcOffset(self));
		}

		public static string ToEventLongTwoString(this DateTime self, ISNChannel channel)
		{
			// Same as the zone overload but reaches the zone through the channel, which must have
			// one.
			return ToEventLongTwoString(self, channel.Zone.GetUtcOffset(self));
		}

		public static string ToEventLongTwoString(this DateTime self, TimeSpan offset)
		{
			// Builds the displayed wall clock by adding offset to the UTC value instead of going
			// through DateTimeOffset. Today and Yesterday are judged against the device's local
			// date, while the age line uses the original value.
			var now = DateTime.Now;
			var t = self.ToUniversalTime().Add(offset);
			var d = t.ToString("dd MMM").Replace(now.ToString("dd MMM"), "").Replace(now.AddDays(-1).ToString("dd MMM"), Localization.T("Yesterday"));
			var s = t.ToString("HH:mm:ss");
			string z = null;
			if (offset != TimeZoneInfo.Local.BaseUtcOffset)
			{
				z = (offset < TimeSpan.Zero ? "" : "+") + offset.Hours.ToString("00");
				if (offset.Minutes > 0) z += ":" + offset.Minutes.ToString("00");
			}
			return (new[] {d, s, z}).Where(it => !string.IsNullOrEmpty(it)).JoinStrings(",") + "\n(" + DateTimeToRelativeString(self) + ")";
		}

		/// <summary>
		/// Runs the action and logs any exception instead of letting it reach the caller.
		/// </summary>
		public static void SafeCall(System.Action action)
		{
			try
			{
				action();
			}
			catch (System.Exception e)
			{
				GGDebug.LogException(e);
			}
		}

		public static TimeSpan Multiply(this TimeSpan self, float mul)
		{
			// Scales through total seconds, so 2 s multiplied by 1.5 gives 3 s.
			return TimeSpan.FromSeconds(self.TotalSeconds * mul);
		}

		public static TimeSpan Multiply(this TimeSpan self, Number mul)
		{
			return TimeSpan.FromSeconds(self.TotalSeconds * mul);
		}
		
		/// <summary>
		/// async void, so callers cannot await it. The success alert appears only after the task
		/// completes, cancellation is ignored silently, other faults are logged and shown through
		/// the failure alert, and an error from that alert is only logged, so nothing escapes.
		/// </summary>
		public static async void WithMessageOnComplete(this Task self, string title, string success, string failed)
		{
			try
			{
				await self;
				await new GGAlert
				{
					Title = title,
					Message = success,
					NegativeButton = "OK"
				}.GetResult();
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception exception)
			{
				GGDebug.LogException(exception);
				try
				{
					await new GGAlert
					{
						Title = title,
						Message = failed,
						NegativeButton = "OK"
					}.GetResult();
				}
				catch (Exception alertException)
				{
					GGDebug.LogException(alertException);
				}
			}
		}

		public static void PhoneCall(string number)
		{
			// The number is appended without escaping, and ActionDial opens the dialer prefilled
			// rather than placing the call.
			string uri = "tel:" + number;
			var intent = new Intent(Intent.ActionDial);
			intent.SetData(Android.Net.Uri.Parse(uri));
			GGDirector.Instance.Activity.StartActivity(intent);
		}

		public static async Task<List<string>> GetPhoneFromContacts()
		{
			var intent = new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);
			// The request code comes from the clock modulo int.MaxValue, so it is never negative
			// and rarely repeats between picks.
			var requestCode = (int) (DateTime.Now.Ticks % int.MaxValue);
			var completion = new TaskCompletionSource<Intent>();
			// Registration must happen before the activity starts so that the result for this code
			// has a completion to land in.
			GGDirector.Instance.RegisterForActivityResult(requestCode, completion);
			GGDirector.Instance.Activity.StartActivityForResult(intent, requestCode);
			var data = await completion.Task;
			// A null result means the pick returned no data and is surfaced as a cancellation.
			if (data == null) throw new TaskCanceledException();
			var id = data.Data.LastPathSegment;
			// The last path segment of the picked contact URI is its id, which selects every phone
			// row of that contact.
			using var cursor = GGDirector.Instance.Activity.ContentResolver.Query(ContactsContract.CommonDataKinds.Phone.ContentUri, null, "contact_id = ?", new []{id}, null);
			var numbers = new List<string>();
			// Collects the "data1" column of each row; a contact with no phones yields an empty
			// list.
			for (var move = cursor.MoveToFirst(); move; move = cursor.MoveToNext())
			{
				numbers.Add(cursor.GetString(cursor.GetColumnIndex("data1")));
			}
			return numbers;
		}
		
		/// <summary>
		/// The dates added and modified are seconds since 1970, the date taken milliseconds. The
		/// image is decoded first, and a MediaStore row is inserted only if the bytes form a
		/// bitmap. It is then re-encoded as JPEG at quality 90.
		/// </summary>
		public static async Task SaveToGallery(DateTime time, byte[] bytes, string title)
		{
			var context = GGDirector.Instance.Activity;
			var cr = context.ContentResolver;
			Android.Net.Uri? url = null;
			Bitmap? source = null;
			try
			{
				// The current time is cast to int seconds, while the taken time is kept as long
				// milliseconds.
				var longTimeNow = (int) From1970(DateTime.UtcNow).TotalSeconds;
				var longTime = (long) From1970(time).TotalMilliseconds;
				var values = new ContentValues();
				values.Put("title", title);
				values.Put("_display_name", $"{title}.jpg");
				values.Put("description", "");
				values.Put("mime_type", "image/jpeg");

				values.Put("date_added", longTimeNow);
				values.Put("date_modified", longTimeNow);
				values.Put("datetaken", longTime);
				
				// relative_path is only set on API level 29 and above; older levels use
				// MediaStore's default location.
				if ((int) Build.VERSION.SdkInt >= 29)
				{
					values.Put("relative_path", $"Pictures/VAMobile");
				}
				source = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
				if (source != null)
				{
					// The row is created first, and its URI is then opened to receive the encoded
					// JPEG.
					url = cr.Insert(MediaStore.Images.Media.ExternalContentUri, values);
					using (Stream imageOut = cr.OpenOutputStream(url, "w"))
					{
						source.Compress(Bitmap.CompressFormat.Jpeg, 90, imageOut);
					}
					// The trailing id of the new row is used to request a mini thumbnail, whose
					// result is discarded.
					long id = ContentUris.ParseId(url);

					MediaStore.Images.Thumbnails.GetThumbnail(cr, id, ThumbnailKind.MiniKind, null);
				}
				else
				{
					if (url != null) cr.Delete(url, null, null);
					url = null;
				}
			}
			catch (Exception e)
			{
				// Removes the row if one was created, then retries with the older InsertImage call
				// using the decoded bitmap. Success there ends the method quietly; otherwise the
				// original exception is rethrown.
				GGDebug.LogException(e);
				if (url != null) cr.Delete(url, null, null);
				if (source != null)
				{
					var insertedUrl = MediaStore.Images.Media.InsertImage(cr, source, title, "");
					GGDebug.Trace(insertedUrl);
					if (insertedUrl != null) return;
				}
				throw;
			}
			// The method's only await, so all work above runs synchronously on the calling thread,
			// and an exception from it reaches the caller through the returned task.
			await Task.Delay(1);
		}

		public static string ToUriString(this DateTime self)
		{
			// Converts to UTC and formats with six fractional digits and a literal Z under the
			// invariant culture.
			return self.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture).Replace(" ", "%20").Replace("+", "%2B");
		}

		public static string ToHipsterString(this DateTime self)
		{
			// Local time with abbreviated weekday and K, which prints the offset such as +03:00;
			// the whole string is uppercased.
			return self.ToLocalTime().ToString("ddd dd MMM yyyy HH:mm:ss K").ToUpper();
		}
		
		public static string ToHipsterWeekDayMonthString(this DateTime self)
		{
			var dateTime = self.ToLocalTime();
			var s = dateTime.ToString("ddd d MMM");
			// Uppercases only the first character and lowercases the rest, so "Mon 5 Jan" becomes
			// "Mon 5 jan".
			var r = s.Select((it, i) => i == 0 ? char.ToUpper(it) : char.ToLower(it)).JoinStrings("");
			return r;
		}

		public static string ToDataEscaped(this string self)
		{
			// A null input passes through as null instead of throwing.
			if (self == null) return null;
			return Uri.EscapeDataString(self);
		}

		public static string ToDataUnescaped(this string self)
		{
			// A null input passes through as null instead of throwing.
			if (self == null) return null;
			return Uri.UnescapeDataString(self);
		}
		
		public static Dictionary<string, string> GetQueryArgs(this Uri self)
		{
			// Strips '?', cuts at '#', splits pairs on '&', then splits each pair on '='. The
			// value is the text between the first and second '=', so "a=b=c" gives "b", and a pair
			// with no '=' gives null. A repeated key makes ToDictionary throw, an empty query
			// yields one entry keyed "", and values stay escaped.
			var r = self.Query.TrimStart('?').Split('#').First().Split('&').Select(it => it.Split('=')).ToDictionary(it => it.First(), it => it.Skip(1).FirstOrDefault());
			return r;
		}

		public static void RenderSvg(string svg, Action<float, float, float, float, Color, float> rectLTRB_C_W, Action<PointF[], Color, float> polylinePP_C_W, Action<PointF[], Color, float> polygonPP_C_W)
		{
			try
			{
				if (string.IsNullOrEmpty(svg)) return;
				var doc = DDXml.DecodeXml(svg);
				var root = doc.ChildNodes.FirstOrDefault();
				var viewBox = root.GetAttribute("viewBox");
				// viewBox must hold four integers. Only the third and fourth (width and height)
				// are used, and min-x and min-y are ignored.
				var viewBoxValues = viewBox.Split(' ').Select(int.Parse).ToArray();
				float width = viewBoxValues[2];
				float height = viewBoxValues[3];
				// Only rect, polyline and polygon children are drawn; other elements are skipped.
				// Any parse failure lands in the catch below, which stops the remaining elements,
				// while shapes already passed on stay drawn.
				foreach (var it in root.ChildNodes)
				{
					if (it.Name == "rect")
					{
						var x = (float) int.Parse(it.GetAttribute("x"));
						var y = (float) int.Parse(it.GetAttribute("y"));
						var w = (float) int.Parse(it.GetAttribute("width"));
						var h = (float) int.Parse(it.GetAttribute("height"));
						var stroke = ParseColor(it.GetAttribute("stroke"));
						var strokeWidth = int.Parse(it.GetAttribute("stroke-width"));
						var x2 = (x + w);
						var y2 = (y + h);
						
						// Coordinates become fractions of the viewBox. With viewBox "0 0 200 100",
						// a rect at 50,20 sized 100x40 gives 0.25, 0.2, 0.75, 0.6.
						rectLTRB_C_W((x / width), (y / height), (x2 / width), (y2 / height), stroke, strokeWidth);
					}
					else if (it.Name == "polyline")
					{
						// Polyline coordinates must be integers "x,y" separated by spaces, and
						// repeated spaces are skipped.
						var points = it.GetAttribute("points").Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries).Select(it => it.Split(',')).Select(it => new PointF(int.Parse(it[0]) / width, int.Parse(it[1]) / height)).ToArray();
						var stroke = ParseColor(it.GetAttribute("stroke"));
						var strokeWidth = int.Parse(it.GetAttribute("stroke-width"));

						polylinePP_C_W(points, stroke, strokeWidth);
					}
					else if (it.Name == "polygon")
					{
						// Unlike polyline, polygon coordinates may be decimals and are parsed with
						// the invariant culture.
						var points = it.GetAttribute("points").Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries).Select(it => it.Split(',')).Select(it => new PointF(float.Parse(it[0], CultureInfo.InvariantCulture) / width, float.Parse(it[1], CultureInfo.InvariantCulture) / height)).ToArray();
						var stroke = ParseColor(it.GetAttribute("stroke"));
						var strokeWidth = int.Parse(it.GetAttribute("stroke-width"));

						polygonPP_C_W(points, stroke, strokeWidth);
					}
				}
			}
			catch (Exception e)
			{
				GGDebug.LogException(e);
			}
		}

		public static byte[] RenderSvg(byte[] bytes, string svg)
		{
			// Decoded as mutable so the canvas can draw directly into the bitmap.
			var opts = new BitmapFactory.Options {InMutable = true};
			var bitmap = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length, opts);
			var canvas = new Canvas(bitmap);
			var paint = new Paint();
			paint.Color = Android.Graphics.Color.Red;
			paint.SetStyle(Paint.Style.Stroke);
			paint.StrokeWidth = 2;
			var width = bitmap.Width;
			var height = bitmap.Height;
			// Each callback scales the fractions back to bitmap pixels and sets color and width on
			// the shared paint before drawing. Stroke width stays in pixels and is not scaled to
			// the image.
			RenderSvg(svg, (l, t, r, b, c, w) =>
			{
				paint.Color = c.GetAndroidColor();
				paint.StrokeWidth = w;
				canvas.DrawRect(l * width, t * height, r * width, b * height, paint);
			}, (pp, c, w) =>
			{
				paint.Color = c.GetAndroidColor();
				paint.StrokeWidth = w;
				// Draws n-1 segments between consecutive points, leaving the line open.
				for (int i = 0, j = 1; j < pp.Length; i++, j++) canvas.DrawLine(pp[i].X * width, pp[i].Y * height, pp[j].X * width, pp[j].Y * height, paint);
			}, (pp, c, w) =>
			{
				paint.Color = c.GetAndroidColor();
				paint.StrokeWidth = w;
				for (var i = 0; i < pp.Length; i++)
				{
					// j wraps to 0 on the last point, so n segments close the polygon back to its
					// start.
					var j = (i + 1) % pp.Length;
					canvas.DrawLine(pp[i].X * width, pp[i].Y * height, pp[j].X * width, pp[j].Y * height, paint);
				}
			});
			var ms = new MemoryStream();
			// Re-encodes as JPEG at quality 80 and recycles the bitmap once its bytes are
			// captured.
			bitmap.Compress(Bitmap.CompressFormat.Jpeg, 80, ms);
			bitmap.Recycle();
			bytes = ms.ToArray();
			return bytes;
		}

		/// <summary>
		/// Palette indexed by event level through the GetColor overloads.
		/// </summary>
		private static readonly Color[] colors = {Color.FromArgb(unchecked((int) 0xff5cb85c)), Color.FromArgb(unchecked((int) 0xff5bc0de)), Color.FromArgb(unchecked((int) 0xfff0ad4e)), Color.FromArgb(unchecked((int) 0xffd9534f))};
		public static Color GetColor(int self)
		{
			// Skip with a negative count skips nothing, so -1 returns the first color, and an
			// index of 4 or more returns default(Color).
			return colors.Skip(self).FirstOrDefault();
		}

		public static Color GetColor(this ISNEvent self)
		{
			return colors.Skip(self.Level).FirstOrDefault();
		}
		
		public static Color ParseColor(this string str)
		{
			// '#' is removed anywhere. Six hex digits give opaque RGB, and eight are read as
			// AARRGGBB, so "#80FF0000" gives alpha 0x80 with full red. Other lengths give black,
			// and invalid hex digits throw FormatException.
			str = (str ?? "").Replace("#", "");
			if (str.Length == 6) return Color.FromArgb(int.Parse(str.Substring(0, 2), NumberStyles.HexNumber), int.Parse(str.Substring(2, 2), NumberStyles.HexNumber), int.Parse(str.Substring(4, 2), NumberStyles.HexNumber));
			if (str.Length == 8) return Color.FromArgb(int.Parse(str.Substring(0, 2), NumberStyles.HexNumber), int.Parse(str.Substring(2, 2), NumberStyles.HexNumber), int.Parse(str.Substring(4, 2), NumberStyles.HexNumber), int.Parse(str.Substring(6, 2), NumberStyles.HexNumber));
			return Color.Black;
		}

		public static string GetAnyPhoneNumber(this ISNZone self)
		{
			// Falls back to the number returned for a null zone when the zone has none of its own.
			return SNEmergencyNumberScreen.GetNumber(self) ?? SNEmergencyNumberScreen.GetNumber(null);
		}

		public static bool HasAnyPhoneNumber(this ISNZone self)
		{
			return SNEmergencyNumberScreen.GetNumber(self) != null || SNEmergencyNumberScreen.GetNumber(null) != null;
		}

		public static ISNChannelStream GetDefaultStream(this ISNChannel channel)
		{
			// The key chains server, organization, zone and channel ids, so each channel keeps its
			// own choice.
			var key = $"{channel.Zone.Organization.Server.ServerId}.{channel.Zone.Organization.Id}.{channel.Zone.Id}.{channel.Id}";
			var resolution = settings.GetInt(key, IsDefaultResolutionBiggest ? 100000000 : 0);
			// Picks the stream whose pixel count is nearest the target. With 921600 stored,
			// 640x480 (distance 614400) beats 1920x1080 (distance 1152000). Ties keep GetStreams
			// order, and no streams gives null.
			return channel.GetStreams().OrderBy(it => Math.Abs(resolution - (it.Width * it.Height))).FirstOrDefault();
		}

		public static ISNChannelStream SetDefaultStream(this ISNChannel channel, ISNChannelStream stream)
		{
			var key = $"{channel.Zone.Organization.Server.ServerId}.{channel.Zone.Organization.Id}.{channel.Zone.Id}.{channel.Id}";
			// Stores the pixel count, then reruns the nearest-match selection. The result is the
			// given stream unless an earlier stream has the same pixel count.
			settings.PutInt(key, stream.Width * stream.Height);
			var resolution = settings.GetInt(key, IsDefaultResolutionBiggest ? 100000000 : 0);
			return channel.GetStreams().OrderBy(it => Math.Abs(resolution - (it.Width * it.Height))).FirstOrDefault();
		}

		public static ISNChannelStream GetBestStream(this ISNChannel channel)
		{
			// Largest pixel count wins; null when the channel has no streams.
			return channel.GetStreams().OrderByDescending(it => it.Width * it.Height).FirstOrDefault();
		}

		public static Task<byte[]> GetSnapshotAsync(this ISNChannel channel)
		{
			// Passes -1 for both sizes, as the other overloads do when no size is given.
			return channel.DownloadSnapshotAsync(-1, -1);
		}

		public static Task<byte[]> GetSnapshotAsync(this ISNChannel channel, DateTime time)
		{
			return GetSnapshotAsync(channel, time, -1, -1, CancellationToken.None);
		}
		
		public static Task<byte[]> GetSnapshotAsync(this ISNChannel channel, DateTime time, CancellationToken token)
		{
			return GetSnapshotAsync(channel, time, -1, -1, token);
		}

		public static Task<byte[]> GetSnapshotAsync(this ISNChannel channel, DateTime time, int width, int height)
		{
			return GetSnapshotAsync(channel, time, width, height, CancellationToken.None);
		}

		public static async Task<byte[]> GetSnapshotAsync(this ISNChannel channel, DateTime time, int width, int height, CancellationToken token)
		{
			// Cancellation is checked only at the top of each pass, and the delay ignores the
			// token, so a cancel takes effect after up to 2 s and then returns null.
			while (!token.IsCancellationRequested)
			{
				try
				{
					// The best stream is chosen again on each pass, so a changed stream list is
					// picked up between retries.
					var bytes = await channel.GetBestStream().GetSnapshotAsync(time, width, height);
					if (bytes != null) return bytes;
				}
				catch (Exception ex)
				{
					// Yields true only when a nested WebException carries an HTTP response with
					// status Gone; otherwise it is false.
					var gone = ex.ToMonad<Exception, WebException>(it => it.FindException<WebException>())
						.Select(it => it.Response as HttpWebResponse)
						.SelectValue(it => it.StatusCode == HttpStatusCode.Gone)
						.Else(() => false);
					// A Gone response or a null result is retried after the delay; any other
					// failure ends the loop and returns null.
					if (!gone)
					{
						break;
					}
				}
				
				await Task.Delay(TimeSpan.FromSeconds(2f));
			}
			return null;
		}

		public static async Task<byte[]> GetSnapshotAsync(this ISNChannelStream stream, DateTime time, CancellationToken token)
		{
			// Same retry rules as the channel overload, but on a fixed stream without sizes and
			// with a 1 s pause.
			while (!token.IsCancellationRequested)
			{
				try
				{
					var bytes = await stream.GetSnapshotAsync(time, -1, -1);
					if (bytes != null) return bytes;
				}
				catch (Exception ex)
				{
					var gone = ex.ToMonad<Exception, WebException>(it => it.FindException<WebException>())
						.Select(it => it.Response as HttpWebResponse)
						.SelectValue(it => it.StatusCode == HttpStatusCode.Gone)
						.Else(() => false);
					if (!gone)
					{
						break;
					}
				}

				await Task.Delay(TimeSpan.FromSeconds(1f));
			}
			return null;
		}

		public static void Place(this GGView self, float x, float y, float w, float h)
		{
			// Position is set before size.
			self.SetPosition(x, y);
			self.SetSize(w, h);
		}

		public static ISNEventCollection GetEvents(this SNEventFilter self)
		{
			// A zone takes precedence over a channel. The zone's channel refresh is started
			// without being awaited, and events are returned at once.
			if (self.Zone != null)
			{
				self.Zone.Channels.UpdateAsync();
				return self.Zone.GetEvents(self);
			}
			if (self.Channel != null) return self.Channel.GetEvents(self);
			// Reached only when the filter has neither a zone nor a channel.
			GGDebug.Assert(false);
			throw new ArgumentException("event filter must contains zone or channel");
		}

		public static string GetTitle(this SNEventFilter self)
		{
			// Uses the same zone-before-channel precedence as GetEvents.
			if (self.Zone != null) return self.Zone.Name;
			if (self.Channel != null) return self.Channel.Name;
			GGDebug.Assert(false);
			throw new ArgumentException("event filter must contains zone or channel");
		}

		public static async Task<ISNZone[]> GetZonesAsync(this ISNServer self, bool updated)
		{
			// Organizations are refreshed before their zones so the zone refresh runs over the
			// updated list. Zone refreshes run concurrently, and failures are suppressed.
			if (updated)
			{
				await self.Organizations.UpdateAsync().DoNotThrow();
				await self.Organizations.Select(it => it.Zones.UpdateAsync().DoNotThrow()).WhenAll();
			}
			return self.GetZones();
		}
		
		public static ISNZone[] GetZones(this ISNServer self)
		{
			// A null organization list yields an empty array.
			return (self.Organizations ?? Enumerable.Empty<ISNOrganization>()).SelectMany(it => it.Zones).ToArray();
		}

		public static float ToFloat(this Number self)
		{
			return (float) self;
		}

		public static void SetKeepScreenOn(bool keepScreenOn)
		{
			try
			{
				// Any failure while touching the window is logged, not thrown.
				if (keepScreenOn) GGDirector.Instance.Activity.Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
				else GGDirector.Instance.Activity.Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
			}
			catch (System.Exception ex)
			{
				GGDebug.LogException(ex);
			}
		}

		/// <summary>
		/// The page is stored in the slot and returned immediately. When func finishes, with errors
		/// suppressed, and after one yield, the slot is reset to default.
		/// </summary>
		public static T StoryboardShowPage<T>(GGSerialDisposable<T> disposable, T page, System.Func<Task> func) where T : IDisposable
		{
			disposable.Disposable = page;
			AsyncVoid(async () =>
			{
				await func().DoNotThrow();
				await Task.Yield();
				disposable.Disposable = default(T);
			});
			return page;
		}

		internal static T StoryboardShowReusablePage<T>(GGSerialDisposable<T> disposable, System.Func<T> @new, Action<T> setter) where T : IDisposable
		{
			// A page is created only when the slot is empty; the setter runs on every call,
			// including for a reused page.
			if (disposable.Disposable == null) disposable.Disposable = @new();
			setter(disposable.Disposable);
			return disposable.Disposable;
		}
		
		/// <summary>
		/// Same lifetime as StoryboardShowPage: the storyboard stays in the slot until its func,
		/// run with the given token, completes.
		/// </summary>
		public static void StoryboardShowStoryboard<T>(GGSerialDisposable<T> disposable, T storyboard, System.Func<T, System.Func<CancellationToken, Task>> func, CancellationToken token) where T : IDisposable
		{
			disposable.Disposable = storyboard;
			AsyncVoid(async () =>
			{
				await func(storyboard)(token).DoNotThrow();
				await Task.Yield();
				disposable.Disposable = default(T);
			});
		}
		
		public static IDisposable SubscribeWithTryCatchOnMainThread<T>(this System.IObservable<T> self, Action<T> onNext)
		{
			// Each item is posted to the main thread. The try covers only the posting call; onNext
			// runs later on the main thread, outside it.
			return self.Subscribe(it =>
			{
				try
				{
					GGDirector.Instance.PostOnMainThread(() => onNext(it));
				}
				catch (Exception ex)
				{
					GGDebug.LogException(ex);
				}
			});
		}
	}
}
