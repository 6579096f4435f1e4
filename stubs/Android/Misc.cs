// A plain stand-in for the Android platform: Android.Text, Android.Util, Android.Net, Android.Runtime, Android.Locations and imported-only namespaces.
using System;
using System.Collections.Generic;

namespace Android.Text
{
	[Flags] public enum InputTypes { ClassText = 1, ClassPhone = 3, TextVariationEmailAddress = 32, TextVariationPassword = 128 }

	public class TextUtils : Java.Lang.Object
	{
		public sealed class TruncateAt : Java.Lang.Object
		{
			TruncateAt() { }
			public static readonly TruncateAt End = new TruncateAt();
		}
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after) { Text = text; Start = start; BeforeCount = before; AfterCount = after; }
		public IEnumerable<char> Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}
}

namespace Android.Text.Style { internal static class NamespaceMarker { } }

namespace Android.Util
{
	public static class Log
	{
		/// <summary>Written to standard error unless the host turns it off.</summary>
		public static bool Enabled { get; set; } = true;
		/// <summary>
		/// Always returns 0 here, while Android's Log.d returns the number of bytes it wrote.
		/// </summary>
		public static int Debug(string tag, string msg) { if (Enabled) Console.Error.WriteLine(tag + ": " + msg); return 0; }
	}

	public enum ComplexUnitType { Px = 0, Dip = 1 }

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density => Android.App.Host.Density;
	}

	public interface IAttributeSet { }
}

namespace Android.Net
{
	/// <summary>Keeps the text exactly; parts are read with System.Uri where it parses.</summary>
	public class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string text;
		Uri(string text) { this.text = text; }
		public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
		System.Uri Sys => System.Uri.TryCreate(text, UriKind.Absolute, out var u) ? u : null;
		public string Path
		{
			get
			{
				var s = Sys;
				if (s == null || text.IndexOf(':') is var c && !text.Substring(c + 1).StartsWith("//") && !text.Substring(c + 1).StartsWith("/")) return null;
				return System.Uri.UnescapeDataString(s.AbsolutePath);
			}
		}
		public string LastPathSegment
		{
			get
			{
				var p = Path?.TrimEnd('/');
				return string.IsNullOrEmpty(p) ? null : p.Substring(p.LastIndexOf('/') + 1);
			}
		}
		public override string ToString() => text;
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
		public double Latitude { get; }
		public double Longitude { get; }
	}
}

namespace Android.Hardware { internal static class NamespaceMarker { } }
namespace Android.Webkit { internal static class NamespaceMarker { } }
