/*
 * Holds an OpenAL device opened by name; Dispose closes it if open and zeroes the handle, so
 * repeats do nothing.
 */
using System;

using OpenTK;
using OpenTK.Audio.OpenAL;

namespace DD
{
	internal class DDSoundDevice : IDisposable
	{
		public IntPtr handle { get; private set; }

		public DDSoundDevice(string name)
		{
			handle = Alc.OpenDevice(name);
		}

		#region IDispose
		//-----
		public void Dispose()
		{
			if(handle != IntPtr.Zero)
				Alc.CloseDevice(handle);
			handle = IntPtr.Zero;
		}
		//-----
		#endregion
	}
}
