/*
 * P/Invoke bindings to the native AKOpenSLES audio renderer. Create returns a handle for a given
 * frequency. That handle is passed to QueueBuffer, which takes a buffer pointer and length, and to
 * GetBuffersCount. Delete releases it, and the handle must not be used afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace TORVITRO
{
    public static class OpenSLES
    {
        [DllImport("AKOpenSLES", EntryPoint = "akAudioRendererCreate")]
        public static extern IntPtr akAudioRendererCreate(int frequency);

        [DllImport("AKOpenSLES", EntryPoint = "akAudioRendererDelete")]
        public static extern void akAudioRendererDelete(IntPtr self);

        [DllImport("AKOpenSLES", EntryPoint = "akAudioRendererQueueBuffer")]
        public static extern void akAudioRendererQueueBuffer(IntPtr self, IntPtr buffer, int length);

        [DllImport("AKOpenSLES", EntryPoint = "akAudioRendererGetBuffersCount")]
        public static extern int akAudioRendererGetBuffersCount(IntPtr self);
    }
}
