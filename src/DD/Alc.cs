/*
 * Declares P/Invoke bindings for the OpenAL context API (ALC) in libopenal.so. Every handle is a
 * raw IntPtr that the caller owns. The usual OpenAL order is to open a device, create a context on
 * it, and make that context current. Teardown reverses this: clear the current context, destroy
 * the context, then close the device.
 */
using System;
using System.Runtime.InteropServices;

namespace DD
{
    static class Alc
    {
        [DllImport("libopenal.so", EntryPoint = "alcOpenDevice", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr OpenDevice(string name);

        [DllImport("libopenal.so", EntryPoint = "alcCloseDevice", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CloseDevice(IntPtr handle);

        [DllImport("libopenal.so", EntryPoint = "alcMakeContextCurrent", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool MakeContextCurrent(IntPtr context);

        [DllImport("libopenal.so", EntryPoint = "alcCreateContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr CreateContext(IntPtr device, int[] attributes);

        [DllImport("libopenal.so", EntryPoint = "alcDestroyContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern void DestroyContext(IntPtr context);

        [DllImport("libopenal.so", EntryPoint = "alcGetCurrentContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetCurrentContext();
    }
}
