// A plain stand-in for the Android platform: Android.Media (notification sound, and MediaCodec as on a device without hardware codecs) and Android.Provider.
using System;
using System.IO;
using Android.Content;
using Android.Graphics;
using Java.Nio;

namespace Android.Media
{
	public enum AudioContentType { Sonification = 4 }
	public enum AudioUsageKind { Notification = 5 }
	[Flags] public enum RingtoneType { Notification = 2 }

	public class AudioAttributes : Java.Lang.Object
	{
		public class Builder
		{
			/// <summary>
			/// The content type and usage are dropped, and Build returns attributes that hold
			/// neither, while Android's builder keeps both.
			/// </summary>
			public Builder SetContentType(AudioContentType contentType) => this;
			public Builder SetUsage(AudioUsageKind usage) => this;
			public AudioAttributes Build() => new AudioAttributes();
		}
	}

	public static class RingtoneManager
	{
		/// <summary>
		/// The type is ignored, so the notification sound's URI comes back for every type, while
		/// Android returns a different default URI for each ringtone type.
		/// </summary>
		public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
	}

	[Flags] public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2 }
	public enum MediaCodecConfigFlags { None = 0 }
	public enum MediaCodecInfoState { OutputBuffersChanged = -3, OutputFormatChanged = -2, TryAgainLater = -1 }
	public class MediaCrypto : Java.Lang.Object { }

	public class MediaFormat : Java.Lang.Object
	{
		public const string MimetypeVideoAvc = "video/avc";
		public static MediaFormat CreateVideoFormat(string mime, int width, int height) => new MediaFormat();
		/// <summary>
		/// Nothing is stored in this stub: SetByteBuffer drops its value and GetInteger throws for
		/// every key, while Android's MediaFormat keeps the values it is given and returns them.
		/// </summary>
		public void SetByteBuffer(string name, ByteBuffer bytes) { }
		public int GetInteger(string name) => throw new InvalidOperationException("no key " + name);
	}

	/// <summary>No codec is listed and none can be created, so the app decodes in software.</summary>
	public static class MediaCodecList
	{
		public static int CodecCount => 0;
		public static MediaCodecInfo GetCodecInfoAt(int index) => throw new ArgumentOutOfRangeException(nameof(index));
	}

	public sealed class MediaCodecInfo : Java.Lang.Object
	{
		MediaCodecInfo() { }
		public bool IsEncoder => false;
		public string Name => null;
		public string[] GetSupportedTypes() => new string[0];
	}

	public sealed class MediaCodec : Java.Lang.Object
	{
		MediaCodec() { }
		static Exception None(string what) => new IOException("No decoder for " + what);
		public static MediaCodec CreateDecoderByType(string type) => throw None(type);
		public static MediaCodec CreateByCodecName(string name) => throw None(name);
		public MediaFormat OutputFormat => null;
		public void Configure(MediaFormat format, Android.Views.Surface surface, MediaCrypto crypto, MediaCodecConfigFlags flags) { }
		public void Start() { }
		public void Stop() { }
		public void Release() { }
		public int DequeueInputBuffer(long timeoutUs) => -1;
		public ByteBuffer GetInputBuffer(int index) => null;
		public ByteBuffer[] GetInputBuffers() => new ByteBuffer[0];
		public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags) { }
		public int DequeueOutputBuffer(BufferInfo info, long timeoutUs) => -1;
		public ByteBuffer GetOutputBuffer(int index) => null;
		public ByteBuffer[] GetOutputBuffers() => new ByteBuffer[0];
		public void ReleaseOutputBuffer(int index, bool render) { }

		public sealed class BufferInfo : Java.Lang.Object
		{
			public MediaCodecBufferFlags Flags { get; set; }
			public int Offset { get; set; }
			public long PresentationTimeUs { get; set; }
		}
	}
}

namespace Android.Provider
{
	public enum ThumbnailKind { MiniKind = 1 }

	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";

		public static class Images
		{
			public static class Media
			{
				public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/images/media");
				/// <summary>Adds a row and its JPEG file; returns the row's URI text.</summary>
				public static string InsertImage(ContentResolver cr, Bitmap source, string title, string description)
				{
					var values = new ContentValues();
					values.Put("title", title);
					values.Put("description", description);
					var uri = cr.Insert(ExternalContentUri, values);
					using (var s = cr.OpenOutputStream(uri, "w")) source.Compress(Bitmap.CompressFormat.Jpeg, 90, s);
					return uri.ToString();
				}
			}

			public static class Thumbnails
			{
				public static Bitmap GetThumbnail(ContentResolver cr, long origId, ThumbnailKind kind, BitmapFactory.Options options)
				{
					var file = ContentResolver.FileOf(Android.Net.Uri.Parse(Media.ExternalContentUri + "/" + origId));
					if (!File.Exists(file)) return null;
					var bytes = File.ReadAllBytes(file);
					var b = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
					if (b == null) return null;
					var s = Math.Min(1f, 512f / Math.Max(b.Width, b.Height));
					return Bitmap.CreateScaledBitmap(b, Math.Max(1, (int)(b.Width * s)), Math.Max(1, (int)(b.Height * s)), true);
				}
			}
		}
	}

	public static class ContactsContract
	{
		public static class Contacts
		{
			public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://com.android.contacts/contacts");
		}

		public static class CommonDataKinds
		{
			public static class Phone
			{
				public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://com.android.contacts/data/phones");
			}
		}
	}

	public static class Settings
	{
		public static class Secure
		{
			public const string AndroidId = "android_id";
			public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? Android.App.Host.AndroidId : null;
		}
	}
}
