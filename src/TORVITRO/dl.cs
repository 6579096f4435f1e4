using System.Runtime.InteropServices;

namespace TORVITRO
{
	/// <summary>
	/// P/Invoke into libdl. dlopen flags are ORed, so RTLD_LAZY | RTLD_GLOBAL is 0x101. Both calls
	/// return zero on failure.
	/// </summary>
	class dl
	{
		public const int RTLD_NOW = 2;
		public const int RTLD_LAZY = 1;
		public const int RTLD_LOCAL = 0;
		public const int RTLD_GLOBAL = 0x100;

		[DllImport("libdl.so.2")]
		public static extern System.IntPtr dlopen(string filename, int flags);

		[DllImport("libdl.so.2")]
		public static extern System.IntPtr dlsym(System.IntPtr handle, string symbol);
	}
}
