using System.IO;
using System.Linq;

namespace Resources
{
	/// <summary>
	/// Files built into the app's assembly
	/// </summary>
	public static class ResourcesExtentions
	{
		/// <summary>
		/// The bytes of the resource with that name, with or without its extension; null when there is none
		/// </summary>
		public static byte[] GetBytes(string name)
		{
			var assembly = typeof(ResourcesExtentions).Assembly;
			var resource = assembly.GetManifestResourceNames()
				.FirstOrDefault(it => it.EndsWith("." + name) || Path.GetFileNameWithoutExtension(it).EndsWith("." + name));
			if (resource == null) return null;
			using (var stream = assembly.GetManifestResourceStream(resource))
			using (var buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);
				return buffer.ToArray();
			}
		}
	}
}
