/*
 * Maps object names to files in the Activity's cache directory and reads bundled assets as byte
 * arrays. Names lose a fixed set of separator and punctuation characters before they are used as
 * file names. GetBytes falls back to an asset whose name starts with the requested name plus a
 * dot.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORVITRO {
	public class GGFile {
		/// <summary>
		/// Removes the listed characters rather than replacing them, so "a/b.c" and "abc" map to
		/// the same file name.
		/// </summary>
		public static string ReplaceInvalidChars(string objectName) {
			var chars = new HashSet<char>("&@#\0\n\r\t :\\/.-?*");
			return string.Join("", objectName.Select(it => chars.Contains(it) ? "" : it.ToString()).ToArray());
		}
		public static string CompleteCachePath(string objectName) {
			var dir = GGDirector.Instance.Activity.CacheDir.AbsolutePath;
			var filename = ReplaceInvalidChars(objectName);
			var result = Path.Combine(dir, filename);
			// Cuts the whole path, directory included, to 255 characters, so long names that
			// differ only near the end share a file.
			if (result.Length > 255) result = result.Substring(0, 255);
			return result;
		}

		internal static bool ExistsInCache(string filename) {
			return File.Exists(CompleteCachePath(filename));
		}

		public static byte[] GetFromCache(string objectName) {
			try {
				var file = CompleteCachePath(objectName);
				if (File.Exists(file)) return File.ReadAllBytes(file);
			} catch (IOException ex) {
				GGDebug.LogException(ex, GGDebug.Categories.Application);
			}
			return null;
		}

		public static void PutToCache(string objectName, byte[] bytes) {
			var file = CompleteCachePath(objectName);
			File.WriteAllBytes(file, bytes);
		}

		public static byte[] GetBytes(string name) {
			byte[] result = null;
			var assets = GGDirector.Instance.Activity.Assets;
			string[] names = assets.List("");
			// An exact asset name wins. Otherwise the first listed name with an extension is
			// opened, e.g. "logo" matches "logo.png".
			if (!names.Contains(name)) name = names.Where(it => it.StartsWith(name + ".")).FirstOrDefault();
			using (var input = assets.Open(name)) using (var buffer = new MemoryStream()) {
				input.CopyTo(buffer);
				result = buffer.ToArray();
			}
			return result;
		}
	}
}
