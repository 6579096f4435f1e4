using System;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

using OpenTK.Audio.OpenAL;

namespace DD
{
	/// <summary>
	/// The one OpenAL context of the process, made current on the default device when first needed.
	/// </summary>
	internal static class DDSoundContext
	{
		static DDSoundDevice device;
		static IntPtr context;

		static DDSoundContext()
		{
			// Debian's libopenal1 ships the library only under its versioned name.
			AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
				name == "libopenal.so" && NativeLibrary.TryLoad("libopenal.so.1", out var handle) ? handle : IntPtr.Zero;
		}

		internal static void MakeCurrent()
		{
			lock (typeof(DDSoundContext))
			{
				if (context != IntPtr.Zero)
					return;
				device = new DDSoundDevice(null);
				if (device.handle == IntPtr.Zero)
					throw new InvalidOperationException("No sound device");
				context = Alc.CreateContext(device.handle, null);
				Alc.MakeContextCurrent(context);
			}
		}

		internal static void ThrowIfEmpty()
		{
			if (Alc.GetCurrentContext() == IntPtr.Zero)
				throw new InvalidOperationException("No current sound context");
		}

		internal static void ThrowIfAlError()
		{
			var error = AL.GetError();
			if (error != ALError.NoError)
				throw new InvalidOperationException(AL.GetErrorString(error));
		}
	}
}
